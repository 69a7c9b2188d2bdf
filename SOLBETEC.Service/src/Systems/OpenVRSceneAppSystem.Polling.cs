using System;
using SOLBETEC.FixedOpenVRInterop.Native;

namespace SOLBETEC.Service.Systems
{
    internal sealed partial class OpenVRSceneAppSystem
    {
        /// <summary>
        /// Runs on every OpenVR poll while polling: the scene application's process gives the
        /// current app, and its state in OpenVR (and whether it submitted the last frame) gives
        /// the trigger. The substates ignore the trigger of their own state, so repeating it is
        /// harmless.
        /// </summary>
        private void OnPolled(object sender, EventArgs eventArgs)
        {
            try
            {
                var applications = OpenVR.Applications;
                if (applications == null)
                {
                    return;
                }

                var processId = applications.GetCurrentSceneProcessId();
                var sceneApplicationState = processId == 0
                                                ? EVRSceneApplicationState.None
                                                : applications.GetSceneApplicationState();

                SetCurrentSceneApp(processId == 0 ? (uint?)null : processId);

                Trigger trigger;
                switch (sceneApplicationState)
                {
                    case EVRSceneApplicationState.Starting:
                    case EVRSceneApplicationState.Waiting:
                        trigger = Trigger.LaunchStarted;
                        break;
                    case EVRSceneApplicationState.Running:
                        if (OpenVR.Compositor?.GetLastFrameRenderer() == processId)
                        {
                            trigger = Trigger.RenderingStarted;
                        }
                        else
                        {
                            trigger = StateMachine.IsInState(State.Rendering) ? Trigger.RenderingStopped : Trigger.LaunchCompleted;
                        }
                        break;
                    case EVRSceneApplicationState.Quitting:
                        trigger = Trigger.QuitStarted;
                        break;
                    default:
                        trigger = Trigger.QuitCompleted;
                        break;
                }

                StateMachine.FireAsync(trigger).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Tried polling the scene application.");
            }
        }
    }
}
