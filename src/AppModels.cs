/*
 * Immutable records carry process, module, connection and evidence data, and ProcessRow also
 * derives display strings from its raw counters.
 */
using System;

namespace ProcessForgeUltimate;

public sealed record ProcessRow(
    int Pid,
    int ParentPid,
    string Name,
    string Path,
    string CommandLine,
    string User,
    double CpuPercent,
    long WorkingSet,
    long PrivateBytes,
    long ReadBytes,
    long WriteBytes,
    int Threads,
    int Handles,
    int Connections,
    bool Responding,
    bool Protected)
{
    /// <summary>
    /// One decimal place, so a CpuPercent of 12.345 shows as "12.3%".
    /// </summary>
    public string CpuText => $"{CpuPercent:0.0}%";
    public string MemoryText => Format.Bytes(WorkingSet);
    /// <summary>
    /// Reads and writes share one cell, with reads first.
    /// </summary>
    public string IoText => "R " + Format.Bytes(ReadBytes) + " / W " + Format.Bytes(WriteBytes);
    /// <summary>
    /// Only Responding picks the text; Protected plays no part in it.
    /// </summary>
    public string State => Responding ? "Running" : "Not responding";
}

public sealed record ModuleRow(string Name, string Path, string Version);
public sealed record ConnectionRow(string Protocol, string Local, string Remote, string State, int Pid, string Process);
public sealed record ProcessEvidence(
    int Pid,
    string Name,
    string Path,
    string Publisher,
    string Signature,
    string Sha256,
    string CommandLine,
    string User,
    DateTime At);
