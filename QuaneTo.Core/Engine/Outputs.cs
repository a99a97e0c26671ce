using System.Collections.Generic;
using System.Linq;

namespace QuaneTo.Core.Engine;

/// <summary>Controller numbers behind the row outputs.</summary>
public static class Outputs
{
    /// <summary>Controllers a ccnr row can pick (nearest wins): 1..119 without bank select,
    /// data entry and the (N)RPN controllers.</summary>
    public static IEnumerable<int> CcNumbers { get; } = Enumerable.Range(1, 119)
        .Where(c => c is not (6 or 32 or 38 or >= 96 and <= 101)).ToArray();

    /// <summary>The fixed controller of a named output (inverse of RoomMidi.ControllerOf), else null.</summary>
    public static int? FixedCc(string output) => output switch
    {
        "Modulation_Wheel" => 1,
        "Expression" => 11,
        "Resonance" => 71,
        "FrequencyCutoff" => 74,
        _ => null,
    };
}
