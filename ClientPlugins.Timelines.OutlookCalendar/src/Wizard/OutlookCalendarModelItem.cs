/*
 * Wraps one calendar folder with a checked flag for the wizard. Each setter raises
 * PropertyChanged, but only when the value changes, so bound views refresh.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem: INotifyPropertyChanged
{
    private bool _isChecked;
    private OutlookCalendarFolder _folder;

    public bool IsChecked
    {
        get
        {
            return _isChecked;
        }
        set
        {
            // Returns early when the value is unchanged, so no change event is raised for it.
            if (_isChecked == value)
                return;
            _isChecked = value;
            OnPropertyChanged("IsChecked");
        }
    }

    public OutlookCalendarFolder OutlookCalendarFolder
    {
        get
        {
            return _folder;
        }
        set
        {
            if (_folder == value)
                return;
            _folder = value;
            OnPropertyChanged("OutlookCalendarFolder");
        }
    }
    /// <summary>
    /// Starts with an empty handler, so OnPropertyChanged can raise the event even when nobody has
    /// subscribed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
}
