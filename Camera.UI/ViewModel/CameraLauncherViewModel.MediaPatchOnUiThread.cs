/*
 * Applies one patch to the media source whose key matches id, and fills the result object with the
 * outcome instead of throwing on policy rejections. It first finds exactly one matching source,
 * asks the instance-mode gate whether writes are allowed, and then checks the lock and
 * controller-type vetoes. While the camera is launched, only encoder-only patches go ahead, and
 * any profiles using the target encoder are stopped around the patch and restarted afterwards. The
 * change is then saved, durability is recorded, the change tracker is bumped, and a fresh snapshot
 * of the source is attached to the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Camera.UI.LocalControl;
using log4net;
using System.Timers;
using Autofac;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using FirstFloor.ModernUI.Presentation;
using FirstFloor.ModernUI.Windows;
using Camera.UI.ViewModel;
using Theming.Common;
using Timer = System.Timers.Timer;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;
using AutoUpdaterDotNET;

namespace Camera.UI.ViewModel
{
    internal partial class CameraLauncherViewModel : ViewModelBase
    {
        private void ApplyMediaPatchOnUiThread(MediaSourcesCombiner concrete, string id, MediaPatch patch, MediaPatchResult result)
        {
            ICameraSettings settings = Settings;
            // Null settings fall back to PerUser mode for the gate.
            CameraInstanceMode mode = settings != null ? settings.CameraInstanceMode : CameraInstanceMode.PerUser;
            bool transientAliasPresent = concrete.AnyTransientRdpAliasPresent;
            bool readOnly = concrete.MediaSourcesReadOnly;
            IMediaSource source = null;
            int matches = 0;

            IList<IMediaSource> sources = concrete.MediaSources;
            if (sources != null)
            {
                // Counts every ordinal key match but keeps only the first, so that duplicate keys
                // can be detected afterwards.
                foreach (IMediaSource candidate in sources)
                {
                    if (candidate == null)
                    {
                        continue;
                    }
                    if (string.Equals(SourceKey(candidate), id, StringComparison.Ordinal))
                    {
                        matches++;
                        if (source == null)
                        {
                            source = candidate;
                        }
                    }
                }
            }

            // An ambiguous key, such as two sources sharing one key, is logged and treated as not
            // found rather than patching the first match.
            if (matches > 1)
            {
                Log.Warn(string.Format(Module1.jp<string>(1695187756u), id, matches));
                source = null;
            }

            bool remoteRow = concrete.IsEditableRemoteRow(source);
            // The gate runs before the not-found check, so a disallowed write is reported as
            // rejected even when no source matched. In that case IsEditableRemoteRow receives a
            // null source.
            result.Outcome = InstanceModeGate.EvaluateMediaWrite(mode, transientAliasPresent, readOnly, remoteRow);
            if (result.Outcome != WriteOutcome.Allowed)
            {
                // RejectedManaged and RejectedReadOnlyAlias each get their own reason, and any
                // other non-Allowed outcome shares the third one.
                result.Reason = result.Outcome == WriteOutcome.RejectedManaged
                    ? Module1.jp<string>(3302879940u)
                    : result.Outcome == WriteOutcome.RejectedReadOnlyAlias
                        ? Module1.jn<string>(1781169888u)
                        : Module1.jn<string>(2775199985u);
                return;
            }

            if (source == null)
            {
                result.NotFound = true;
                result.Reason = Module1.jq<string>(3045996261u);
                return;
            }

            IStreamingConfiguration configuration = source.StreamingConfiguration;
            // LockNvrChanges blocks the whole patch, whatever fields it carries, and is reported
            // as an error.
            if (configuration != null && configuration.LockNvrChanges)
            {
                result.Error = Module1.jp<string>(2606218255u);
                result.Reason = Module1.jp<string>(740876964u);
                return;
            }

            if (RemoteFileEdit.VetoesRemoteControllerType(source.IsTransientRdpAlias, concrete.IsEditableRdpCustomRow(source), patch.HasControllerType))
            {
                result.Error = Module1.jm<string>(786330656u);
                result.Reason = Module1.jq<string>(2739443858u);
                return;
            }

            // A patch is encoder-only when it has encoder fields and none of enabled, approved or
            // controller type. For example, a patch with encoder fields plus enabled does not
            // count.
            bool encoderOnly = patch.HasEncoderFields && !patch.HasEnabled && !patch.HasApproved && !patch.HasControllerType;

            SourceConnection connection = null;
            IStreamingController controller = null;
            // While launched, only encoder-only patches are accepted, and each one needs the live
            // controller that serves this source.
            if (isLaunched)
            {
                if (!encoderOnly)
                {
                    result.CameraRunning = true;
                    result.Reason = Module1.jm<string>(1581641991u);
                    return;
                }

                controller = FindCameraControllerForSource(source, out connection);
                if (controller == null)
                {
                    result.CorrelationLost = true;
                    result.Reason = Module1.jm<string>(818085892u);
                    return;
                }
            }

            int restartFailures = 0;
            string error;
            if (controller != null)
            {
                string encoderToken = ResolveTargetEncoderToken(source, patch);
                // When no encoder token resolves, nothing is stopped and the restart list is
                // empty.
                IList<IMediaProfile> stoppedProfiles = encoderToken != null
                    ? StopProfilesWithEncoderToken(controller, encoderToken)
                    : new List<IMediaProfile>();
                // The finally block restarts the stopped profiles even if Apply throws, and keeps
                // the count of profiles that failed to restart.
                try
                {
                    error = MediaPatchApplier.Apply(source, patch, liveStreamer != null ? liveStreamer.SupportedControllers : null, settings);
                }
                finally
                {
                    restartFailures = StartProfiles(controller, stoppedProfiles);
                }
            }
            else
            {
                // When the camera is not launched, the patch is applied directly, with no profile
                // stop or restart.
                error = MediaPatchApplier.Apply(source, patch, liveStreamer != null ? liveStreamer.SupportedControllers : null, settings);
            }

            // A non-null string from Apply means the patch was rejected, so nothing is saved.
            if (error != null)
            {
                result.Error = error;
                result.Reason = Module1.jo<string>(2386252436u);
                return;
            }

            bool saveFailed = false;
            bool refused = false;
            // IO and timeout failures and a refused remote change are recorded as flags, while any
            // other exception propagates out of the method.
            try
            {
                concrete.SaveAfterRowChange(source, SavedMacWaitPollIntervalMs, 1);
            }
            catch (IOException)
            {
                saveFailed = true;
            }
            catch (TimeoutException)
            {
                saveFailed = true;
            }
            catch (RemoteChangeRefusedException)
            {
                refused = true;
            }

            // The non-short-circuit | evaluates both operands. A managed snapshot failure or a
            // refusal takes precedence over a plain save failure and uses the same durability text
            // as restart failures.
            if (concrete.ManagedSnapshotApplyFailed | refused)
            {
                result.SaveNotPersisted = true;
                result.Reason = Module1.jp<string>(2530547755u);
                result.Durability = Module1.jp<string>(1455122937u);
            }
            else if (saveFailed)
            {
                result.SaveNotPersisted = true;
                result.Reason = Module1.jq<string>(841681733u);
                result.Durability = Module1.jo<string>(2507934849u);
            }
            else
            {
                result.Durability = Module1.jo<string>(1369427794u);
            }

            // Restart failures override any earlier reason and durability, even after a successful
            // save.
            if (restartFailures > 0)
            {
                result.SaveNotPersisted = true;
                result.Reason = Module1.jp<string>(1938795549u);
                result.Durability = Module1.jp<string>(1455122937u);
            }

            // The tracker is bumped and the snapshot rebuilt even when the save was not persisted,
            // because the in-memory source has already been changed.
            ChangeTracker.Bump();
            result.Source = MediaSnapshotBuilder.BuildSource(
                source,
                mode == CameraInstanceMode.OneBox,
                readOnly,
                isLaunched,
                isSuspendedForSharedCameraInstance,
                connection,
                controller != null ? controller.StreamingConfiguration : null,
                remoteRow);
        }
    }
}
