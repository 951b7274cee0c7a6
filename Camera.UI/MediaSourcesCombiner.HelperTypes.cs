/*
 * Declares private helper types nested in MediaSourcesCombiner: two immutable holders whose fields
 * are set once in their constructors, a mutable accumulator of update results, and an equality
 * comparer that matches objects by identity rather than by value.
 */
namespace Camera.UI
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Management;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Forms;
    using Camera.Common;
    using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;
    using log4net;

    internal partial class MediaSourcesCombiner: INotifyPropertyChanged, IMediaSourcesCombiner
    {
        private sealed class PendingMigrationWrites
        {
            internal readonly bool IsSharedMode;

            internal readonly IList<IMediaSource> ArchiveRows;
            internal readonly string ConsolePrimaryName;

            internal PendingMigrationWrites(bool isSharedMode, IList<IMediaSource> archiveRows, string consolePrimaryName)
            {
                IsSharedMode = isSharedMode;
                // A null list becomes a zero-length array, so ArchiveRows is never null; a
                // non-null list is kept as the same reference, so later changes to that list show
                // through here.
                ArchiveRows = archiveRows ?? new IMediaSource[0];
                ConsolePrimaryName = consolePrimaryName;
            }
        }

        /// <summary>
        /// Every field is readonly and taken as given, so reference-typed values such as
        /// EncodersByProfile may be null and are shared with the caller rather than copied.
        /// </summary>
        private sealed class RdpRowValues
        {
            internal readonly IStreamingControllerType ControllerType;
            internal readonly bool AutoGop;
            internal readonly bool LockNvrChanges;
            internal readonly VideoRotation Rotation;
            internal readonly VideoOverlaySettings VideoOverlay;
            internal readonly MotionEventSettings MotionEvent;
            internal readonly IDictionary<string, IEncoderConfigurationForVideo> EncodersByProfile;
            internal readonly bool IsEnabled;
            internal readonly bool IsApproved;

            internal RdpRowValues(
                IStreamingControllerType controllerType,
                bool autoGop,
                bool lockNvrChanges,
                VideoRotation rotation,
                VideoOverlaySettings videoOverlay,
                MotionEventSettings motionEvent,
                IDictionary<string, IEncoderConfigurationForVideo> encodersByProfile,
                bool isEnabled,
                bool isApproved)
            {
                ControllerType = controllerType;
                AutoGop = autoGop;
                LockNvrChanges = lockNvrChanges;
                Rotation = rotation;
                VideoOverlay = videoOverlay;
                MotionEvent = motionEvent;
                EncodersByProfile = encodersByProfile;
                IsEnabled = isEnabled;
                IsApproved = isApproved;
            }
        }

        private sealed class UpdateResult
        {
            /// <summary>
            /// Starts at 0 and, unlike the other members, can be reassigned by any code in the
            /// enclosing class.
            /// </summary>
            internal int MigratedDirectCount;

            internal readonly List<IMediaSource> ArchiveRows = new List<IMediaSource>();

            /// <summary>
            /// Keys match ordinally ignoring case, so "Cam1" and "CAM1" are one entry, and a second
            /// Add with either spelling throws ArgumentException.
            /// </summary>
            internal readonly Dictionary<string, string> GdiToSlot =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class ReferenceComparer<T> : IEqualityComparer<T>
            where T : class
        {
            /// <summary>
            /// The comparer holds no state, so this single instance serves all callers.
            /// </summary>
            internal static readonly ReferenceComparer<T> Instance =
                new ReferenceComparer<T>();

            public bool Equals(T x, T y)
            {
                return object.ReferenceEquals(x, y);
            }

            public int GetHashCode(T obj)
            {
                // Uses the identity hash, ignoring any overridden GetHashCode, so it stays
                // consistent with ReferenceEquals; two distinct objects with equal contents count
                // as different keys.
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
