/*
 * Models one node of a selectable, expandable tree of groups and parameters for data binding. A
 * node shows its ParameterSubGroups or, when it has none, one leaf node per writable visible
 * parameter, built lazily and cached so each read returns the same leaf instances. A node counts
 * as selected when its own flag is set or a displayed parameter leaf is selected. Only IsSelected,
 * IsExpanded, HardwareDifferentFromProjectFile and OscilloscopeValues raise PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data.Parameters;

namespace ElbeLix.EvalKit.Serial.Data;

public class ParameterGroup : INotifyPropertyChanged
{
    private bool _isSelected;
    private List<double?> _oscilloscopeValues = new();
    private bool _isExpanded;
    private bool _hardwareDifferentFromProjectFile;
    /// <summary>
    /// Leaf nodes keyed by parameter; without this cache each read of DisplayParameterSubGroups
    /// would build new leaves and lose their IsSelected state.
    /// </summary>
    private readonly Dictionary<IBaseParameter, ParameterGroup> _parameterRows = new();
    public string Id { get; set; }
    public bool IsInBootloader { get; set; }
    public string DefaultName { get; set; }

    public string Name
    {
        // Falls back from CustomName to DefaultName to the Translation delegate, skipping null,
        // empty or whitespace values; for a parameter leaf the delegate returns the parameter's
        // Name.
        get
        {
            if (!string.IsNullOrWhiteSpace(CustomName))
            {
                return CustomName;
            }

            if (!string.IsNullOrWhiteSpace(DefaultName))
            {
                return DefaultName;
            }

            return Translation();
        }
    }

    public ParameterGroupType ParameterGroupType { get; set; }
    public bool IsActive { get; set; } = true;
    public ParameterGroup? ParentParameterGroup { get; set; }
    public int InterfaceNumber { get; set; } = -1;
    public string CustomName { get; set; } = string.Empty;
    public Func<string> Translation { get; set; } = () => "";
    public byte[] Address { get; set; }
    public List<ParameterGroup> ParameterSubGroups { get; set; } = new();

    public List<IBaseParameter> Parameters { get; set; } = new();

    public List<double?> OscilloscopeValues
    {
        get => _oscilloscopeValues;
        set => _oscilloscopeValues = value;
    }

    public double? OscilloscopeAmplitude { get; set; }

    public ParameterGroup()
    {
        Id = string.Empty;
        // Next(200) gives 0 to 199, so the amplitude lies in 30 to 229; the loop runs for i from 0
        // to 100 and seeds 101 values, each from 0 to one below the amplitude, e.g. amplitude 30
        // gives values 0 to 29.
        OscilloscopeAmplitude = 30 + new Random().Next(200);
        for (int i = 0; i <= 100; i++)
        {
            OscilloscopeValues.Add(new Random().Next((int)OscilloscopeAmplitude.Value));
        }

        NotifyPropertyChanged(nameof(OscilloscopeValues));
    }

    public void AddOsciValue(double? value)
    {
        // Appends to the existing list in place, so the list reference does not change and the
        // change event is the only signal to bound views.
        OscilloscopeValues.Add(value);
        NotifyPropertyChanged(nameof(OscilloscopeValues));
    }

    public List<ParameterGroup> DisplayParameterSubGroups
    {
        get
        {
            // Subgroups take precedence; when any exist, this node's own Parameters are not shown.
            if (ParameterSubGroups != null && ParameterSubGroups.Any())
            {
                return ParameterSubGroups;
            }

            // Read-only and hidden parameters are left out; each remaining one reuses its cached
            // leaf or gets a new one whose Parameter marks it as a parameter leaf.
            return Parameters.Where(x => x is { IsReadOnly: false, Visible: true })
                .Select(x => _parameterRows.TryGetValue(x, out var row) ? row : _parameterRows[x] = new ParameterGroup
                    { Translation = () => x.Name, Parameter = x }).ToList();
        }
    }

    public IBaseParameter Parameter { get; set; }

    public bool IsParameterParameterGroup
    {
        get { return Parameter != null; }
    }

    public string IconPath
    {
        get
        {
            switch (ParameterGroupType)
            {
                case ParameterGroupType.Oscilloscope:

                    return "/ElbeLix.EvalKit.Presentation.Areas.App;component/Images/oszilloskop.svg";
                case ParameterGroupType.Detector:
                    return "/ElbeLix.EvalKit.Presentation.Areas.App;component/Images/detector.svg";
                case ParameterGroupType.Emitter:
                    return "/ElbeLix.EvalKit.Presentation.Areas.App;component/Images/emitter.svg";
                case ParameterGroupType.PTC:
                    return "/ElbeLix.EvalKit.Presentation.Areas.App;component/Images/ptc.svg";
                case ParameterGroupType.None:
                default:

                    return "/ElbeLix.EvalKit.Presentation.Areas.App;component/Images/empty.svg";
            }
        }
    }

    public bool IsSelected
    {
        get
        {
            if (_isSelected)
            {
                return true;
            }

            // Only selected children that are parameter leaves count, so a selected plain subgroup
            // does not select its parent; reading this may create cached leaves.
            return DisplayParameterSubGroups.Any(x => x.IsSelected && x.IsParameterParameterGroup);
        }
        set
        {
            _isSelected = value;
            NotifyPropertyChanged();
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            _isExpanded = value;
            NotifyPropertyChanged();
        }
    }

    public bool HardwareDifferentFromProjectFile
    {
        get => _hardwareDifferentFromProjectFile;
        set
        {
            _hardwareDifferentFromProjectFile = value;
            NotifyPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
