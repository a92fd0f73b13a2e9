/*
 * Extends an RFID device with EPC Gen2 operations: locking and killing tags and storing their
 * access and kill passwords. It also takes a write-only access password for tag operations and a
 * set of selection masks. Each of the four operations has Succeeded and Failed events, each in a
 * plain and an Async form.
 */
using System;
using Connect.Core.Devices.Events;
using Connect.Core.Tag;

namespace Connect.Core.Devices.RfidDevice
{
    public interface IEpcGen2Reader : IRfidDevice
    {
        /// <summary>The access password used for tag operations: 4 bytes, or null for none.</summary>
        byte[] UsedAccessPassword { set; }

        EpcSelectionMask[] SelectionMasks { get; set; }

        bool CanLock { get; }

        bool CanKill { get; }

        void Lock(ITag tag, EpcLockSpec lockSpec);

        void Kill(ITag tag, byte[] killPassword);

        /// <summary>
        /// Writes a new password to the tag, unlike UsedAccessPassword, which only sets the one
        /// used for tag operations.
        /// </summary>
        void StoreAccessPassword(ITag tag, byte[] accessPassword);

        void StoreKillPassword(ITag tag, byte[] killPassword);

        event EventHandler<TagActionEventArgs> KillSucceeded;
        event EventHandler<TagActionEventArgs> KillSucceededAsync;
        event EventHandler<TagActionFailedEventArgs> KillFailed;
        event EventHandler<TagActionFailedEventArgs> KillFailedAsync;
        event EventHandler<TagActionEventArgs> LockSucceeded;
        event EventHandler<TagActionEventArgs> LockSucceededAsync;
        event EventHandler<TagActionFailedEventArgs> LockFailed;
        event EventHandler<TagActionFailedEventArgs> LockFailedAsync;
        event EventHandler<TagActionEventArgs> StoreKillPasswordSucceeded;
        event EventHandler<TagActionEventArgs> StoreKillPasswordSucceededAsync;
        event EventHandler<TagActionFailedEventArgs> StoreKillPasswordFailed;
        event EventHandler<TagActionFailedEventArgs> StoreKillPasswordFailedAsync;
        event EventHandler<TagActionEventArgs> StoreAccessPasswordSucceeded;
        event EventHandler<TagActionEventArgs> StoreAccessPasswordSucceededAsync;
        event EventHandler<TagActionFailedEventArgs> StoreAccessPasswordFailed;
        event EventHandler<TagActionFailedEventArgs> StoreAccessPasswordFailedAsync;
    }
}
