using System;

/// <summary>
/// The in-app store for guide passes. This desktop platform has no app store, so Available stays
/// false and GuidePass pays through Stripe instead; no purchase succeeds here.
/// </summary>
public static class GameStore
{
    public struct Result { public bool Ok; public string Message; }

    public static bool Available => false;

    public static void Init(GuidePass pass) { }

    /// <summary>The store's localised price, or null when there is none, so the server price shows.</summary>
    public static string Price(string productId) => null;

    public static void Buy(string product, int guideId, Action<Result> done) =>
        done(new Result { Ok = false, Message = S.StoreNotReady });
}
