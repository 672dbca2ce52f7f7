namespace LordeLio.GoogleSheets
{
    /// <summary>
    /// Represents the input data for a single row submitted from the operator (WPF) side.
    /// </summary>
    public sealed record UploadOperatorInput(
        string EmpId,
        string ProjectId,
        string DuplicateAction,
        string AssetTag = "",
        string TechName = "",
        string FsnCode = "",
        string Sent = "",
        string TrackingNumber = "",
        string Location = "",
        string PalletNumber = "",
        string AsinCode = "",
        string Description = "",
        string Issue = "",
        string WorkingOnIt = "",
        string Comments = "",
        string UnitPasses = ""
    );
}
