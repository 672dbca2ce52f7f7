/*
 * Describes one test's row for a bound view. Setting Status or Detail raises PropertyChanged so
 * the display updates.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalnoVex;

public sealed class TestRow : INotifyPropertyChanged
{
    private string status = "Pending";
    private string detail = "Not yet tested.";
    public string Id { get; }
    public string Title { get; }
    public string Kind { get; }
    /// <summary>
    /// Only interactive tests can run, and only while they are not already running. Because CanRun
    /// depends on Status, the Status setter also notifies CanRun.
    /// </summary>
    public bool CanRun => Kind == "Interactive" && Status != "Running";
    public string Status
    {
        get => status;
        set { status = value; OnChanged(nameof(Status)); OnChanged(nameof(CanRun)); }
    }
    public string Detail { get => detail; set { detail = value; OnChanged(nameof(Detail)); } }
    public TestRow(string id, string title, string kind)
    {
        Id = id; Title = title; Kind = kind;
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
