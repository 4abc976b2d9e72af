/*
 * A bounded counter. Each Count call moves Number one step and reverses direction at the limits,
 * and changing either limit clamps Number back into range.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Windows.Input;

namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels;

public class SampleViewModel : ObservableObject
{
    private int _number;
    private int _maxNumber = 10;
    private int _minNumber = 0;
    /// <summary>
    /// Direction flag: true counts up, false counts down.
    /// </summary>
    private bool _up = true;

    public int Number
    {
        get => _number;
        private set => SetProperty(ref _number, value);
    }

    public int MinNumber
    {
        get => _minNumber;
        set
        {
            if (SetProperty(ref _minNumber, value))
            {
                ApplyMinMaxToNumber();
            }
        }
    }

    public int MaxNumber
    {
        get => _maxNumber;
        set
        {
            if (SetProperty(ref _maxNumber, value))
            {
                ApplyMinMaxToNumber();
            }
        }
    }

    public ICommand CountCommand { get; }

    public SampleViewModel()
    {
        CountCommand = new RelayCommand(Count);
    }

    /// <summary>
    /// Max is applied before Min, so if MinNumber exceeds MaxNumber, Number ends equal to
    /// MaxNumber.
    /// </summary>
    private void ApplyMinMaxToNumber()
    {
        Number = Math.Max(Number, MinNumber);
        Number = Math.Min(Number, MaxNumber);
    }

    /// <summary>
    /// With limits 0 and 10, starting at 0 going up, calls yield 1 through 10. Reaching 10 flips
    /// the direction, and the next calls yield 9 down to 0, where it flips back to counting up.
    /// </summary>
    private void Count()
    {
        if (_up)
        {
            Number += 1;
        }
        else
        {
            Number -= 1;
        }

        if (_up && Number >= MaxNumber)
        {
            _up = false;
        }
        else if (!_up && Number <= MinNumber)
        {
            _up = true;
        }
    }
}
