using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

/// Tungt jobb på en bakgrundstråd i stället för huvudtråden. Korutinen
/// väntar tills jobbet är klart och lämnar sedan resultatet (eller felet)
/// vidare på huvudtråden.
public static class Work
{
    public static IEnumerator Run<T>(Func<T> work, Action<T> done, Action<Exception> failed = null)
    {
        // Runs on the thread pool, so work must not touch Unity objects; done and failed run on
        // whichever thread drives the coroutine.
        var t = Task.Run(work);
        while (!t.IsCompleted)
            yield return null;
        // t.Exception is an AggregateException wrapping the real error; without a failed handler
        // the error is dropped.
        if (t.IsFaulted) failed?.Invoke(t.Exception);
        else done(t.Result);
    }
}
