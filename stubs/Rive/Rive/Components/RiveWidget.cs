// Stand-in for Rive.Components.RiveWidget: shows an artboard of a file with a state machine (draws nothing; Load picks the artboard and state machine and binds the default view-model instance).
using UnityEngine;

namespace Rive.Components
{
    public class RiveWidget : MonoBehaviour
    {
        public WidgetStatus Status { get; private set; }
        public Artboard Artboard { get; private set; }
        public StateMachine StateMachine { get; private set; }
        public File File { get; private set; }
        public Fit Fit { get; set; } = Fit.Contain;
        public Alignment Alignment { get; set; } = Alignment.Center;
        public LayoutScalingMode ScalingMode { get; set; }
        public float ScaleFactor { get; set; } = 1f;

        public void Load(File file, string artboardName = null, string stateMachineName = null)
        {
            Status = WidgetStatus.Loading;
            Artboard a = file == null ? null : string.IsNullOrEmpty(artboardName) ? file.Artboard(0) : file.Artboard(artboardName);
            StateMachine sm = a?.StateMachine(stateMachineName);
            if (a == null || sm == null) { Status = WidgetStatus.Error; return; }
            File = file; Artboard = a; StateMachine = sm;
            Status = WidgetStatus.Loaded;
        }

        internal void Advance(float seconds) { if (Status == WidgetStatus.Loaded) StateMachine.Advance(seconds); }
    }
}
