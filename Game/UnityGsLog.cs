/*
 * Sends the TelroRix parser log to the Unity console: plain messages go out as logs, and
 * exceptions go out as warnings carrying only their message, prefixed by tag and category.
 */
using System;
using TelroRix;
using UnityEngine;

/// <summary>The TelroRix parsers' log, written to the Unity console.</summary>
public sealed class UnityGsLog : IGsLog
{
    public void Write(string msg) => Debug.Log(msg);
    public void Write(string msg, string category) => Debug.Log(category + ": " + msg);
    public void Write(Exception ex, string tag) => Debug.LogWarning(tag + ": " + ex.Message);
    public void Write(Exception ex, string tag, string category) => Debug.LogWarning(category + " " + tag + ": " + ex.Message);
    public void DeserializeError(Exception ex, string tag) => Debug.LogWarning(tag + " (JSON): " + ex.Message);
}
