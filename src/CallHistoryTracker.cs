/*
 * Turns call lifecycle events into history entries and tracks at most one open outbound and one
 * open inbound entry at a time. Begin methods add an entry to the store and Mark methods update
 * its status. Each Fail, Reject, Cancel, Complete or Miss path writes a final status, then clears
 * the open entry and its connected or answered flag. HandleCallEnded picks the final status from
 * how the call ended, and HandleStatusMessage picks it from status text. An event for a direction
 * with no open entry does nothing.
 */
using System;

namespace Softphone
{
    public class CallHistoryTracker
    {
        private readonly CallHistoryStore _store;
        /// <summary>
        /// Null once finalized, so later outbound events are ignored until the next BeginOutbound.
        /// </summary>
        private CallHistoryEntry? _activeOutbound;
        private CallHistoryEntry? _activeInbound;
        /// <summary>
        /// Decides Completed versus Cancelled in HandleCallEnded, and stops HandleStatusMessage
        /// from overriding a connected call.
        /// </summary>
        private bool _outboundConnected;
        private bool _inboundAnswered;

        public CallHistoryTracker(CallHistoryStore store)
        {
            _store = store;
        }

        public CallHistoryStore Store => _store;

        public void BeginOutbound(string phoneNumber)
        {
            // A new dial while an earlier outbound entry is still open records that entry as
            // Cancelled first.
            FinalizeActiveOutbound(CallHistoryStatus.Cancelled);
            _activeOutbound = _store.Add(new CallHistoryEntry
            {
                Direction = CallDirection.Outbound,
                Status = CallHistoryStatus.Dialing,
                PhoneNumber = phoneNumber.Trim(),
                Timestamp = DateTime.Now
            });
            _outboundConnected = false;
        }

        public void MarkOutboundRinging()
        {
            if (_activeOutbound != null)
            {
                _store.Update(_activeOutbound.Id, CallHistoryStatus.Ringing);
            }
        }

        public void MarkOutboundConnected()
        {
            if (_activeOutbound == null)
            {
                return;
            }

            _outboundConnected = true;
            _store.Update(_activeOutbound.Id, CallHistoryStatus.Answered);
        }

        public void FailOutbound()
        {
            FinalizeActiveOutbound(CallHistoryStatus.Failed);
        }

        public void RejectOutbound()
        {
            FinalizeActiveOutbound(CallHistoryStatus.Rejected);
        }

        public void CancelOutbound()
        {
            FinalizeActiveOutbound(CallHistoryStatus.Cancelled);
        }

        public void CompleteOutbound()
        {
            FinalizeActiveOutbound(CallHistoryStatus.Completed);
        }

        public void BeginInbound(string phoneNumber, string displayName)
        {
            // An inbound entry still open when another call arrives is recorded as Missed before
            // the new one is added.
            FinalizeActiveInbound(CallHistoryStatus.Missed);
            _activeInbound = _store.Add(new CallHistoryEntry
            {
                Direction = CallDirection.Inbound,
                Status = CallHistoryStatus.Ringing,
                PhoneNumber = phoneNumber.Trim(),
                DisplayName = displayName,
                Timestamp = DateTime.Now
            });
            _inboundAnswered = false;
        }

        public void MarkInboundAnswered()
        {
            if (_activeInbound == null)
            {
                return;
            }

            _inboundAnswered = true;
            _store.Update(_activeInbound.Id, CallHistoryStatus.Answered);
        }

        public void RejectInbound()
        {
            FinalizeActiveInbound(CallHistoryStatus.Rejected);
        }

        public void MissInbound()
        {
            FinalizeActiveInbound(CallHistoryStatus.Missed);
        }

        public void CompleteInbound()
        {
            FinalizeActiveInbound(CallHistoryStatus.Completed);
        }

        /// <summary>
        /// Outbound takes precedence: if both entries are open, only the outbound one is closed and
        /// the inbound one stays open. Example: wasInCall false with no connection gives Cancelled
        /// for outbound or Missed for inbound.
        /// </summary>
        public void HandleCallEnded(bool wasInCall)
        {
            if (_activeOutbound != null)
            {
                if (wasInCall || _outboundConnected)
                {
                    CompleteOutbound();
                }
                else
                {
                    CancelOutbound();
                }
                return;
            }

            if (_activeInbound != null)
            {
                if (wasInCall || _inboundAnswered)
                {
                    CompleteInbound();
                }
                else
                {
                    MissInbound();
                }
            }
        }

        /// <summary>
        /// Acts only while an outbound entry is open and not yet connected. Matching is by
        /// case-insensitive substring. 480, 404, "no disponible" or "no encontrado" give Failed.
        /// 486 or "ocupado", and 603 or "rechazada", give Rejected. Any other text leaves the entry
        /// unchanged.
        /// </summary>
        public void HandleStatusMessage(string message)
        {
            if (_activeOutbound == null || _outboundConnected)
            {
                return;
            }

            if (message.Contains("480", StringComparison.OrdinalIgnoreCase)
                || message.Contains("404", StringComparison.OrdinalIgnoreCase)
                || message.Contains("no disponible", StringComparison.OrdinalIgnoreCase)
                || message.Contains("no encontrado", StringComparison.OrdinalIgnoreCase))
            {
                FailOutbound();
            }
            else if (message.Contains("486", StringComparison.OrdinalIgnoreCase)
                     || message.Contains("ocupado", StringComparison.OrdinalIgnoreCase))
            {
                RejectOutbound();
            }
            else if (message.Contains("603", StringComparison.OrdinalIgnoreCase)
                     || message.Contains("rechazada", StringComparison.OrdinalIgnoreCase))
            {
                RejectOutbound();
            }
        }

        /// <summary>
        /// Clearing the open entry after finalizing makes repeated end events for the same call
        /// no-ops.
        /// </summary>
        private void FinalizeActiveOutbound(CallHistoryStatus status)
        {
            if (_activeOutbound == null)
            {
                return;
            }

            _store.Finalize(_activeOutbound.Id, status);
            _activeOutbound = null;
            _outboundConnected = false;
        }

        private void FinalizeActiveInbound(CallHistoryStatus status)
        {
            if (_activeInbound == null)
            {
                return;
            }

            _store.Finalize(_activeInbound.Id, status);
            _activeInbound = null;
            _inboundAnswered = false;
        }
    }
}
