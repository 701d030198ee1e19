/*
 * Wraps one scan step for binding: a label looked up once from the step, and a state string that
 * starts as "pending" and notifies the view through Set when it changes.
 */
using CalraRex.Scanner.Core.Scanner;

namespace CalraRex.Scanner.App;

public sealed class StepItem : ObservableObject
{
    private string _state = "pending";

    public StepItem(ScanStep step)
    {
        Step = step;
        Label = ScanSteps.Label(step);
    }

    public ScanStep Step { get; }
    public string Label { get; }

    public string State
    {
        get => _state;
        set => Set(ref _state, value);
    }
}
