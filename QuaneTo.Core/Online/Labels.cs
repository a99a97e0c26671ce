using System.Linq;
using QuaneTo.Core.Engine;

namespace QuaneTo.Core.Online;

/// <summary>
/// Builds the input descriptions, with each label taken from PatchSensors.InputLabel.
/// </summary>
internal static class Labels
{
    // Each input with the label the engine gives it.
    public static InputInfo[] Of(params string[] inputs) =>
        inputs.Select(i => new InputInfo(i, PatchSensors.InputLabel(i))).ToArray();
}
