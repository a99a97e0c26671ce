// Stands in for the Unity engine: legacy Input (only its location service, which a desktop player does not have) and the on-screen keyboard.
namespace UnityEngine
{
    public enum LocationServiceStatus { Stopped, Initializing, Running, Failed }
    public enum TouchScreenKeyboardType { Default, NumberPad, EmailAddress }

    public struct LocationInfo
    {
        public float latitude { get; }
        public float longitude { get; }
        public float horizontalAccuracy { get; }
        public double timestamp { get; }
    }

    public class LocationService
    {
        public bool isEnabledByUser => false;
        public LocationServiceStatus status { get; private set; }
        public LocationInfo lastData => default;
        public void Start(float desiredAccuracyInMeters, float updateDistanceInMeters) => status = LocationServiceStatus.Failed;
        public void Stop() => status = LocationServiceStatus.Stopped;
    }

    public static class Input
    {
        public static LocationService location { get; } = new LocationService();
    }

    // The player has no on-screen keyboard: it is never shown and InputField.touchScreenKeyboard stays null.
    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }
        public static bool visible => false;
        public static Rect area => default;
        public Status status { get; }
    }
}
