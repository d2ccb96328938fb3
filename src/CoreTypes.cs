using System;
using System.Collections.Generic;
using DraroLio.Models;

namespace DraroLio
{
    /// <summary>One row of a detection: what was checked, how it went and what to tell the user.</summary>
    public sealed class DiagnosticResult
    {
        public DateTime Time { get; set; }
        public string Module { get; set; }
        public string Name { get; set; }
        public CheckStatus Status { get; set; }
        public ResultPriority Priority { get; set; }
        public string Summary { get; set; }
        public string Detail { get; set; }
        public SimpleConclusion Simple { get; set; }
    }

    /// <summary>
    /// The state of the chosen adapter, Wi-Fi and public address. Text fields start empty, never
    /// null, so an empty snapshot (no adapter found) can still be read.
    /// </summary>
    public sealed class NetworkSnapshot
    {
        public string AdapterName { get; set; } = "";
        public string AdapterDescription { get; set; } = "";
        public string LocalIp { get; set; } = "";
        public string Mask { get; set; } = "";
        public string Gateway { get; set; } = "";
        public string Dns { get; set; } = "";
        public string Dhcp { get; set; } = "";
        public string Mac { get; set; } = "";
        public string LinkSpeed { get; set; } = "";
        public string Duplex { get; set; } = "";
        public string WifiSsid { get; set; } = "";
        public string WifiBssid { get; set; } = "";
        public string WifiSignal { get; set; } = "";
        public string WifiChannel { get; set; } = "";
        public string WifiBand { get; set; } = "";
        public string PublicIp { get; set; } = "";
        public string NatHint { get; set; } = "";
    }
}

namespace DraroLio.Models
{
    /// <summary>Replies of a run of pings; see DiagnosticEngine.PingMany.</summary>
    public sealed class PingStats
    {
        public string Target { get; set; }
        public int Sent { get; set; }
        public int Received { get; set; }
        public List<long> Samples { get; } = new List<long>();
        public long MinMs { get; set; }
        public long MaxMs { get; set; }
        public double AvgMs { get; set; }
        public double JitterMs { get; set; }
        public double LossPercent { get; set; }
        public string Raw { get; set; }
    }

    /// <summary>The plain-language conclusion of a result: title, cause and what to do.</summary>
    public sealed class SimpleConclusion
    {
        public string ShortTitle { get; set; }
        public string Cause { get; set; }
        public string Solution { get; set; }
    }
}

namespace DraroLio.Services
{
    /// <summary>What a cmd or PowerShell run printed, its exit code and whether it timed out.</summary>
    public sealed class CommandResult
    {
        public string Output { get; set; } = "";
        public string Error { get; set; } = "";
        public int ExitCode { get; set; }
        public bool TimedOut { get; set; }
    }

    public sealed class AppLoginSession
    {
        public int EmployeeId { get; set; }
        public string Username { get; set; }
        public string EmployeeName { get; set; }
        public string Department { get; set; }
        public string District { get; set; }
        public string LoginToken { get; set; }
        public string TokenExpire { get; set; }
    }

    public sealed class AppAuthResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public AppLoginSession Session { get; set; }
    }
}
