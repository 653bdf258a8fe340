// Stand-in for the host application's SDK: the add-timeline wizard's page model and its state.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Finkit.ManicTime.Client.Views
{
    using Finkit.ManicTime.Plugins.Timelines;

    public enum MessageButtons
    {
        Ok,
        Cancel,
    }

    /// <summary>What the wizard adds or changes: the timeline being edited, else the new ones.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new List<Timeline>();
        public List<Timeline> UpdatedTimelines { get; } = new List<Timeline>();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    using Finkit.ManicTime.Client.Views;
    using Finkit.ManicTime.Shared.Logging;

    /// <summary>A wizard page's view (WPF).</summary>
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    /// <summary>One page of a wizard over a state of type TState.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged where TState : new()
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public event Action<MessageButtons> CloseRequested;

        public TState State { get; set; } = new TState();
        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public object WindowHost { get; set; }

        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel() => OnCloseRequested(MessageButtons.Cancel);

        protected void OnCloseRequested(MessageButtons button) => CloseRequested?.Invoke(button);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static class ViewHelper
    {
        /// <summary>There is no window here: the error is logged.</summary>
        public static void ShowError(object windowHost, Exception error)
        {
            if (error != null) ApplicationLog.WriteError(error);
        }
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private bool _canExecute = true;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => _canExecute;
            set
            {
                _canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter) => _canExecute;

        public void Execute(object parameter = null) => _execute();
    }
}
