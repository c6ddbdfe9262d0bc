/*
 * Plain data carriers: an immutable event record for the action log, and a mutable snapshot that
 * holds one scan's process and connection rows along with machine totals.
 */
namespace ProcessForgeUltimate;

public sealed record ProcessEvent(DateTime At, string Action, int Pid, string Process, string Result, string Detail);
public sealed class ProcessSnapshot
{
    public DateTime At { get; set; } = DateTime.Now;
    public List<ProcessRow> Processes { get; set; } = [];
    public List<ConnectionRow> Connections { get; set; } = [];
    public double TotalCpu { get; set; }
    public long UsedMemory { get; set; }
    public long TotalMemory { get; set; }
    public int Responding { get; set; }
    public int Elevated { get; set; }
    public string Error { get; set; } = "";
}
