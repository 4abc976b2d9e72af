/*
 * Holds one oscilloscope view's channel, formula, trigger and scaling settings for saving in the
 * project XML.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;

public class OscilloscopeSettingsModel
{
    public string SelectedChannel1 { get; set; } = string.Empty;
    public string SelectedChannel2 { get; set; } = string.Empty;
    public string Formula1 { get; set; } = string.Empty;
    public string Formula2 { get; set; } = string.Empty;
    public bool UseTrigger { get; set; }
    public double TriggerLevel { get; set; }
    public double TriggerPosition { get; set; }
    /// <summary>
    /// These defaults stay when the XML lacks the element, because XmlSerializer only sets the
    /// properties it finds.
    /// </summary>
    public double? TimeVisible { get; set; } = 1;
    public double ValueCount { get; set; } = 5;

    public double ValueScale { get; set; } = 1;
    public double? Channel1Offset { get; set; } = 0;
    public double? Channel2Offset { get; set; } = 0;

    /// <summary>
    /// Excluded from the XML, so formula values are never saved and start empty after loading.
    /// </summary>
    [XmlIgnore]
    public ObservableCollection<double> Formula1Values { get; set; } = new ObservableCollection<double>();
    [XmlIgnore]
    public ObservableCollection<double> Formula2Values { get; set; } = new ObservableCollection<double>();
}
