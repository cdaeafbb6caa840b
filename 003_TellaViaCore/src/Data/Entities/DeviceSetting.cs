using System.ComponentModel.DataAnnotations;

namespace TellaVia.Core.Data.Entities;

/// <summary>One value this device keeps about itself: its store and branch, when it last synced, ….</summary>
public sealed class DeviceSetting
{
    [Key] public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
