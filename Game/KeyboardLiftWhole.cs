/*
 * Empty marker: SafeArea keeps a marked panel's bottom edge above the keyboard.
 */
using UnityEngine;
public class KeyboardLiftWhole : MonoBehaviour { }
