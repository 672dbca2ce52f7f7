/*
 * Holds one labelled hardware reading; Value shows "Reading..." until it is set.
 */
namespace JalnoVex;

public sealed class HardwareFact
{
    public string Label { get; init; } = "";
    public string Value { get; set; } = "Reading...";
}
