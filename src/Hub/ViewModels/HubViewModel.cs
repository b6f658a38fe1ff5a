/*
 * Defines the hub's view-model types. LanguageOption feeds the language picker.
 * HubSensorGroupViewModel collects sensor tiles under a hardware heading. HubSensorTileViewModel
 * wraps one SensorSnapshot, replacing missing text with empty strings or a "–" placeholder,
 * building a one-line summary and a localized multi-line tooltip, and parsing the severity string
 * once. PcRefreshSnapshot bundles the quicklook data, sensors, alerts and host name from one
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using WelneLia.Companion.Api.Models;
using WelneLia.Helpers;
using WelneLia.Localization;
using WelneLia.Models;

namespace WelneLia.Hub.ViewModels;

internal sealed class LanguageOption
{
    public AppLanguage Language { get; }
    public string LabelKey { get; }

    /// <summary>
    /// Recomputed on each read from the language's folder rather than from LabelKey; ToString
    /// returns it so list controls show the display name.
    /// </summary>
    public string Label => LanguagePackConfig.GetDisplayName(LocalizationService.GetLanguageFolder(Language));

    public LanguageOption(AppLanguage language, string labelKey)
    {
        Language = language;
        LabelKey = labelKey;
    }

    public override string ToString() => Label;
}

internal sealed class HubSensorGroupViewModel
{
    public HubSensorGroupViewModel(string displayName, int groupSortOrder, string hardwareType)
    {
        // Null names and hardware types become empty strings so bindings never see null.
        DisplayName = displayName ?? string.Empty;
        GroupSortOrder = groupSortOrder;
        HardwareType = hardwareType ?? string.Empty;
    }

    public string DisplayName { get; }
    public string HardwareType { get; }
    public int GroupSortOrder { get; }
    public ObservableCollection<HubSensorTileViewModel> Sensors { get; }
        = new ObservableCollection<HubSensorTileViewModel>();

    /// <summary>
    /// Reflects the collection's size at the moment it is read.
    /// </summary>
    public int Count => Sensors.Count;
}

internal sealed class HubSensorTileViewModel
{
    public HubSensorTileViewModel(SensorSnapshot snapshot)
    {
        // Severity and history are fixed here; the other properties read the snapshot each time
        // they are accessed.
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        SeverityEnum = ParseSeverity(snapshot.Severity);
        // A null history becomes an empty array, so HistoryPointCount is 0 instead of failing.
        HistoryPoints = snapshot.History ?? Array.Empty<double>();
        HistoryPointCount = HistoryPoints.Length;
    }

    public SensorSnapshot Snapshot { get; }

    /// <summary>
    /// Falls back to the raw sensor name when no tile title is set.
    /// </summary>
    public string TileTitle =>
        string.IsNullOrWhiteSpace(Snapshot.TileTitle) ? Snapshot.Name : Snapshot.TileTitle;

    public string SensorName => Snapshot.Name ?? string.Empty;

    public string HardwareName => Snapshot.HardwareName ?? string.Empty;

    public string SensorType => Snapshot.Type ?? string.Empty;

    public string Unit => Snapshot.Unit ?? string.Empty;

    public string SeverityText => Snapshot.Severity ?? string.Empty;
    /// <summary>
    /// "–" marks a missing value; BuildDetailToolTip compares against this exact string.
    /// </summary>
    public string DisplayValue => Snapshot.DisplayValue ?? "–";
    public string DisplayMinFull => Snapshot.DisplayMin ?? "–";
    public string DisplayMaxFull => Snapshot.DisplayMax ?? "–";

    /// <summary>Type · unit · hardware.</summary>
    public string DetailLine => BuildDetailLine();

    public string DetailToolTip => BuildDetailToolTip();

    public bool HasReading => Snapshot.HasReading;
    public bool IsFavorite => Snapshot.IsFavorite;
    public bool IsInactive => Snapshot.IsInactive;
    public bool IsMonitoringEnabled => Snapshot.IsMonitoringEnabled;
    public bool ShowUsageBar => Snapshot.ShowUsageBar;
    public double UsageBarPercent => Snapshot.UsageBarPercent;

    public SensorSeverity SeverityEnum { get; }
    public double[] HistoryPoints { get; }
    public int HistoryPointCount { get; }

    private string BuildDetailLine()
    {
        var bits = new List<string>();
        if (!string.IsNullOrWhiteSpace(SensorType))
            bits.Add(SensorType);
        if (!string.IsNullOrWhiteSpace(Unit))
            bits.Add(Unit);
        if (!string.IsNullOrWhiteSpace(HardwareName)
            && !HardwareName.Equals(Snapshot.Group, StringComparison.OrdinalIgnoreCase))
        {
            bits.Add(HardwareName);
        }

        // Example: type "Temperature", unit "°C", hardware "CPU" in group "CPU" gives "Temperature
        // · °C", because hardware equal to the group is dropped; if all three are blank, the
        // sensor name is shown.
        return bits.Count > 0 ? string.Join(" · ", bits) : SensorName;
    }

    private string BuildDetailToolTip()
    {
        var toolTip = new System.Text.StringBuilder();
        toolTip.AppendLine(Loc.Format("Hub.Sensor.ToolTip.Title", TileTitle));

        // The name line is added only when it differs from the title, compared case-sensitively.
        if (!string.IsNullOrWhiteSpace(SensorName)
            && !SensorName.Equals(TileTitle, StringComparison.Ordinal))
        {
            toolTip.AppendLine(Loc.Format("Hub.Sensor.ToolTip.Name", SensorName));
        }
        if (!string.IsNullOrWhiteSpace(HardwareName))
        {
            toolTip.AppendLine(Loc.Format("Hub.Sensor.ToolTip.Hardware", HardwareName));
        }
        if (!string.IsNullOrWhiteSpace(SensorType))
        {
            toolTip.AppendLine(Loc.Format("Hub.Sensor.ToolTip.Type", SensorType));
        }

        toolTip.AppendLine(Loc.Format("Hub.Sensor.ToolTip.Value", DisplayValue));

        // Min/max is shown only for a live reading with a known minimum; the maximum may still
        // print as "–".
        if (HasReading && DisplayMinFull != "–")
        {
            toolTip.AppendLine(Loc.Format(
                "Hub.Sensor.ToolTip.MinMax",
                DisplayMinFull,
                DisplayMaxFull));
        }

        if (!string.IsNullOrWhiteSpace(SeverityText))
        {
            toolTip.AppendLine(Loc.Format("Hub.Sensor.ToolTip.Status", SeverityText));
        }

        if (IsInactive)
            toolTip.AppendLine(Loc.Get("Main.Sensors.Inactive"));
        if (!IsMonitoringEnabled)
            toolTip.AppendLine(Loc.Get("Main.Sensors.MonitoringPaused"));
        if (IsFavorite)
            toolTip.AppendLine(Loc.Get("Favorites.GroupName"));

        if (!string.IsNullOrWhiteSpace(Snapshot.Id))
        {
            toolTip.AppendLine(Loc.Format("Hub.Sensor.ToolTip.Id", Snapshot.Id));
        }

        // Removes the newline left by the last AppendLine.
        return toolTip.ToString().TrimEnd();
    }

    /// <summary>
    /// Matching ignores case; a blank or unrecognized string maps to Unknown. Enum.TryParse also
    /// accepts numeric strings.
    /// </summary>
    private static SensorSeverity ParseSeverity(string severity)
    {
        if (string.IsNullOrWhiteSpace(severity))
            return SensorSeverity.Unknown;
        if (Enum.TryParse<SensorSeverity>(severity, ignoreCase: true, out SensorSeverity parsed))
            return parsed;
        return SensorSeverity.Unknown;
    }
}

internal sealed class PcRefreshSnapshot
{
    /// <summary>
    /// Every collection defaults to an empty instance, so consumers can enumerate without null
    /// checks.
    /// </summary>
    public QuicklookSnapshot Quicklook { get; set; } = new QuicklookSnapshot();
    public List<SensorSnapshot> Sensors { get; set; } = new List<SensorSnapshot>();
    public List<AlertSnapshot> Alerts { get; set; } = new List<AlertSnapshot>();
    public string HostName { get; set; } = string.Empty;
}
