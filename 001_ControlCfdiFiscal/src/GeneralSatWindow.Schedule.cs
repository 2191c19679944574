using System.Windows;

namespace ControlCfdiFiscal;

public sealed partial class GeneralSatWindow : Window
{
    /// <summary>
    /// Switching the schedule off withdraws this session's authorization at once. A plan already
    /// saved is saved again with the new switch, so a paused plan never runs and an enabled one
    /// starts from a fresh revision; an unsaved plan only waits for Guardar programación.
    /// </summary>
    private void ScheduleToggle()
    {
        if (scheduleEnabled.IsChecked != true) RevokeSchedule();
        if (savedSchedule is not null) SaveSchedule();
        UpdateScheduleView();
    }
}
