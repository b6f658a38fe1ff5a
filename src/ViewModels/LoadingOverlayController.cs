using WelneLia.Helpers;

namespace WelneLia.ViewModels
{
    /// <summary>
    /// State of a window's loading overlay: shown while active, with a title, a step text and a
    /// percentage. Texts are looked up from the keys given.
    /// </summary>
    public class LoadingOverlayController : ObservableObject
    {
        private bool _isActive;
        private string _title;
        private string _stepText;
        private int _percent;

        public bool IsActive
        {
            get => _isActive;
            private set => SetProperty(ref _isActive, value);
        }

        public string Title
        {
            get => _title;
            private set => SetProperty(ref _title, value);
        }

        public string StepText
        {
            get => _stepText;
            private set => SetProperty(ref _stepText, value);
        }

        public int Percent
        {
            get => _percent;
            private set => SetProperty(ref _percent, value);
        }

        /// <summary>Shows the overlay from 0 percent.</summary>
        public void Begin(string titleKey, string stepKey)
        {
            Title = Loc.Get(titleKey);
            StepText = Loc.Get(stepKey);
            Percent = 0;
            IsActive = true;
        }

        /// <summary>
        /// Updates the step and the percentage; does not show a closed overlay.
        /// </summary>
        public void Report(int percent, string stepKey)
        {
            Percent = percent;
            StepText = Loc.Get(stepKey);
        }

        public void Complete()
        {
            IsActive = false;
        }
    }
}
