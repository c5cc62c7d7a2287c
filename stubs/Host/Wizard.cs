// Stand-in of the host program's wizard and view SDK: the page model a plug-in's add-timeline
// wizard derives from, the wizard state it fills, and the WPF base view.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ObjectModel.Base;

namespace Finkit.ManicTime.Shared.ObjectModel.Base
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string sourceParametersKey);
    }

    /// <summary>What the add/edit timeline wizard collects: the edited timeline, or the new ones.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new List<Timeline>();
        public List<Timeline> UpdatedTimelines { get; } = new List<Timeline>();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    public abstract class WizardModel<TState> : ObservableObject
    {
        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public object WindowHost { get; set; }
        public object Data { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public event Action<MessageButtons> CloseRequested;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        public abstract bool IsLastPage { get; }

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    public static class ViewHelper
    {
        /// <summary>Shows the error to the user; here it goes to the log.</summary>
        public static void ShowError(object windowHost, Exception error)
        {
            if (error != null)
                ApplicationLog.WriteError(error);
        }
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public enum MessageButtons
    {
        OK,
        Cancel
    }

    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private bool _canExecute = true;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public bool CanExecute
        {
            get => _canExecute;
            set
            {
                _canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler CanExecuteChanged;

        bool ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter) => _execute();
    }

    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}
