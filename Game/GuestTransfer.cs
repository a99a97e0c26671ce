using UnityEngine;

/// <summary>
/// A guest's finds, kept on the device in the order they were made, so they can be carried over
/// when the guest signs up.
/// </summary>
public static class GuestTransfer
{
    const string Key = "hh_guest_finds";

    /// <summary>GameState calls this once per place a guest first discovers or claims.</summary>
    public static void Note(string placeKey)
    {
        string all = PlayerPrefs.GetString(Key, "");
        PlayerPrefs.SetString(Key, all.Length == 0 ? placeKey : all + "\n" + placeKey);
    }
}
