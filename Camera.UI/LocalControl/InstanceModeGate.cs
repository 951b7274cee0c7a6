/*
 * Decides whether a write to media settings is allowed, returning the first rejection that applies
 * in a fixed order of checks.
 */
using Camera.Common;

namespace Camera.UI.LocalControl
{
    internal static class InstanceModeGate
    {
        public static WriteOutcome EvaluateMediaWrite(CameraInstanceMode mode, bool anyTransientRdpAlias, bool mediaSourcesReadOnly, bool targetIsEditableRemoteRow = false)
        {
            if (mode == CameraInstanceMode.ManagedPerUser) return WriteOutcome.RejectedManaged;
            // This is checked after the managed mode, so an editable remote row bypasses only the
            // alias and read-only checks.
            if (targetIsEditableRemoteRow) return WriteOutcome.Allowed;
            if (anyTransientRdpAlias) return WriteOutcome.RejectedReadOnlyAlias;
            if (mediaSourcesReadOnly) return WriteOutcome.RejectedMediaReadOnly;
            return WriteOutcome.Allowed;
        }
    }
}
