/*
 * Draws a five-step wizard breadcrumb and reports which step the user clicked. Setting CurrentStep
 * repaints the column backgrounds, label weights and arrow fills from that one number. The click
 * handlers raise StepChanged with a fixed step number but change nothing on screen themselves.
 */
#pragma warning disable

using System.Windows;
using AutoMate.Resources.SMC.AgentDeployWizard;
using System.Windows.Media;
using System.Windows.Controls;

namespace AutoMate.AgentDeployWizard {
    /// <summary>
    /// Interaction logic for WizardBreadcrumb.xaml
    /// </summary>
    public partial class WizardBreadcrumb : UserControl {
        /// <summary>
        /// Handlers get the step number, counted from 1.
        /// </summary>
        public delegate void StepChangedEventHandler(object sender, int step);
        public event StepChangedEventHandler StepChanged;

        /// <summary>
        /// Raising the event does not update the visuals; that happens only when CurrentStep is
        /// set.
        /// </summary>
        public void OnStepChanged(int stepNumber) {
            if (StepChanged != null) {
                StepChanged(this, stepNumber);
            }
        }

        public WizardBreadcrumb() {
            this.InitializeComponent();
        }

        #region props
        /// <summary>
        /// These brushes are static, so every breadcrumb instance shares them.
        /// </summary>
        internal static SolidColorBrush blueBackground = new SolidColorBrush(Color.FromRgb(23, 101, 175));
        internal static SolidColorBrush grayBackground = new SolidColorBrush(Color.FromRgb(167, 170, 172));
        internal static SolidColorBrush noBackground = new SolidColorBrush(Colors.Transparent);
        #endregion props

        /// <summary>
        /// The setter only repaints and nothing is stored. A value outside 1 to 5 still runs: 0
        /// leaves only the first column blue, with no bold label and no filled arrow.
        /// </summary>
        public int CurrentStep {
            set {
                SetBackgrounds(value);
                SetFontWeights(value);
                SetArrows(value);
            }
        }

        /// <summary>
        /// The arrow after the current step is filled, so step 2 fills thirdPath. Step 5 fills
        /// none.
        /// </summary>
        private void SetArrows(int currentStep) {
            secondPath.Fill = currentStep == 1 ? blueBackground : noBackground;
            thirdPath.Fill = currentStep == 2 ? blueBackground : noBackground;
            fourthPath.Fill = currentStep == 3 ? blueBackground : noBackground;
            fifthPath.Fill = currentStep == 4 ? blueBackground : noBackground;
        }

        /// <summary>
        /// Columns up to the current step are blue and the rest are gray, so step 3 gives three
        /// blue and two gray.
        /// </summary>
        private void SetBackgrounds(int currentStep) {
            firstColumn.Background = blueBackground;
            secondColumn.Background = (currentStep >= 2) ? blueBackground : grayBackground;
            thirdColumn.Background = (currentStep >= 3) ? blueBackground : grayBackground;
            fourthColumn.Background = (currentStep >= 4) ? blueBackground : grayBackground;
            fifthColumn.Background = (currentStep >= 5) ? blueBackground : grayBackground;
        }

        /// <summary>
        /// Only the current step's label is bold.
        /// </summary>
        private void SetFontWeights(int currentStep) {
            firstText.FontWeight = (currentStep == 1) ? FontWeights.Bold : FontWeights.Normal;
            secondText.FontWeight = (currentStep == 2) ? FontWeights.Bold : FontWeights.Normal;
            thirdText.FontWeight = (currentStep == 3) ? FontWeights.Bold : FontWeights.Normal;
            fourthText.FontWeight = (currentStep == 4) ? FontWeights.Bold : FontWeights.Normal;
            fifthText.FontWeight = (currentStep == 5) ? FontWeights.Bold : FontWeights.Normal;
        }

        /// <summary>
        /// Each click handler passes its own fixed step number to OnStepChanged.
        /// </summary>
        private void Step1_Click(object sender, RoutedEventArgs e) {
            OnStepChanged(1);
        }

        private void Step2_Click(object sender, RoutedEventArgs e) {
            OnStepChanged(2);
        }

        private void Step3_Click(object sender, RoutedEventArgs e) {
            OnStepChanged(3);
        }

        private void Step4_Click(object sender, RoutedEventArgs e) {
            OnStepChanged(4);
        }

        private void Step5_Click(object sender, RoutedEventArgs e) {
            OnStepChanged(5);
        }
    }
}
