/*
 * Base for EPC Gen2 readers that puts one pattern around four tag-changing operations: locking,
 * killing, and storing the access and kill passwords. Each public operation checks its arguments,
 * asserts the reader is active and the tag is an EPC_GEN2 transponder, then calls an abstract Impl
 * method that a subclass supplies. On success it raises success events; on failure it raises
 * failure events and rethrows a DeviceException that wraps the cause and names the tag. Every
 * notifier raises the async event first, then the sync event, then writes a log line.
 */
using System;
using System.Threading;
using System.Xml.Serialization;
using Connect.Core.Devices.Configuration;
using Connect.Core.Devices.Events;
using Connect.Core.Tag;
using Connect.Tools;
using Connect.Tools.Logging;

namespace Connect.Core.Devices.RfidDevice
{
  /// <summary>
  /// Subclasses supply the protocol work through the four Impl methods and the CanLock/CanKill
  /// flags; this class owns argument checks, event raising and logging.
  /// </summary>
  public abstract class AbstractEpcGen2Reader : AbstractDoTReader, IEpcGen2Reader
  {
    /// <inheritdoc />
    [XmlIgnore]
    public byte[] UsedAccessPassword
    {
      // Only subclasses can read the password back; it stays null until a caller assigns one.
      protected get
      {
        return usedAccessPassword;
      }
      set
      {
        // Null is accepted and clears the password; any other length is rejected before
        // assignment, so a 3-byte array throws and leaves the previous value in place.
        if(value != null && value.Length != 4)
        {
          throw new ArgumentException("AccessPassword must be exactly 4 bytes long.");
        }
        usedAccessPassword = value;
      }
    }

    /// <inheritdoc />
    [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
    [XmlIgnore]
    public EpcSelectionMask[] SelectionMasks
    {
      get
      {
        return selectionMasks;
      }
      set
      {
        // Null is refused so the getter never returns null; an empty array is allowed and is also
        // the initial value.
        if (value == null)
        {
          throw new ArgumentNullException();
        }

        // The hook runs before assignment and receives the outgoing array, so a subclass can
        // compare or release the old masks; if the hook throws, the old masks stay assigned.
        OnSelectionMasksChanging(selectionMasks);
        selectionMasks = value;
      }
    }

    /// <inheritdoc />
    [XmlIgnore]
    public abstract bool CanLock { get; }

    /// <inheritdoc />
    [XmlIgnore]
    public abstract bool CanKill { get; }

    /// <inheritdoc />
    public void Lock(ITag tag, EpcLockSpec lockSpec)
    {
      // This check sits outside the try, so a null tag raises no failure event and is not wrapped
      // in a DeviceException.
      if (tag == null)
      {
        throw new ArgumentNullException("tag");
      }
      try
      {
        // An inactive reader is expected to throw here, which goes through the catch and raises
        // LockFailed like any other device error.
        AssertActive();
        // The type check runs after the active check, so an inactive reader is reported first even
        // for a tag of the wrong type.
        if (tag.TransponderType != ETransponderType.EPC_GEN2)
        {
          throw new DeviceException("This method is not supported by the transponder type of the tag.");
        }

        // LockImpl runs only after all checks pass; lockSpec is passed on as given, with no check
        // of its own.
        LockImpl(tag, lockSpec);
        OnLockSucceeded(new TagActionEventArgs(tag));
      }
      catch (DeviceException dex)
      {
        // Only DeviceException is caught here, so any other exception type from LockImpl
        // propagates as is and raises no LockFailed event.
        OnLockFailed(new TagActionFailedEventArgs(tag, dex));
        // The original exception is kept as the inner exception, so callers can still read the
        // device-level cause.
        throw new DeviceException("Locking tag '" + tag.Identifier + "' failed.", dex);
      }
    }

    /// <inheritdoc />
    public void Kill(ITag tag, byte[] killPassword)
    {
      if (tag == null)
      {
        throw new ArgumentNullException("tag");
      }
      // The length check also covers null; like the tag check it runs before the try, so a bad
      // password raises no KillFailed event.
      if(killPassword == null || killPassword.Length != 4)
      {
        throw new ArgumentException("killPassword must be exactly 4 bytes long");
      }
      try
      {
        AssertActive();
        if (tag.TransponderType != ETransponderType.EPC_GEN2)
        {
          throw new DeviceException("This method is not supported by the transponder type of the tag.");
        }

        // KillImpl receives the already validated 4-byte password.
        KillImpl(tag, killPassword);
        OnKillSucceeded(new TagActionEventArgs(tag));
      }
      catch (DeviceException dex)
      {
        // As in Lock, only DeviceException reaches this handler.
        OnKillFailed(new TagActionFailedEventArgs(tag, dex));
        throw new DeviceException("Killing tag '" + tag.Identifier + "' failed.", dex);
      }
    }

    /// <inheritdoc />
    public void StoreAccessPassword(ITag tag, byte[] accessPassword)
    {
      if (tag == null)
      {
        throw new ArgumentNullException("tag");
      }
      // A 4-byte password is required here, even though UsedAccessPassword accepts null.
      if (accessPassword == null || accessPassword.Length != 4)
      {
        throw new ArgumentException("accessPassword must be exactly 4 bytes long");
      }

      try
      {
        AssertActive();
        if (tag.TransponderType != ETransponderType.EPC_GEN2)
        {
          throw new DeviceException("This method is not supported by the transponder type of the tag.");
        }

        StoreAccessPasswordImpl(tag, accessPassword);
        OnStoreAccessPasswordSucceeded(new TagActionEventArgs(tag));
      }
      catch (Exception ex)
      {
        OnStoreAccessPasswordFailed(new TagActionFailedEventArgs(tag, ex));
        throw new DeviceException("Storing the access password to tag '" + tag.Identifier + "' failed.", ex);
      }
    }

    /// <inheritdoc />
    public void StoreKillPassword(ITag tag, byte[] killPassword)
    {
      if (tag == null)
      {
        throw new ArgumentNullException("tag");
      }
      if (killPassword == null || killPassword.Length != 4)
      {
        throw new ArgumentException("killPassword must be exactly 4 bytes long");
      }

      try
      {
        AssertActive();
        if (tag.TransponderType != ETransponderType.EPC_GEN2)
        {
          throw new DeviceException("This method is not supported by the transponder type of the tag.");
        }

        StoreKillPasswordImpl(tag, killPassword);
        OnStoreKillPasswordSucceeded(new TagActionEventArgs(tag));
      }
      catch (Exception ex)
      {
        OnStoreKillPasswordFailed(new TagActionFailedEventArgs(tag, ex));
        throw new DeviceException("Storing the kill password to tag '" + tag.Identifier + "' failed.", ex);
      }
    }

    /// <inheritdoc />
    public event EventHandler<TagActionEventArgs> KillSucceeded;

    /// <inheritdoc />
    public event EventHandler<TagActionEventArgs> KillSucceededAsync;

    /// <inheritdoc />
    public event EventHandler<TagActionFailedEventArgs> KillFailed;

    /// <inheritdoc />
    public event EventHandler<TagActionFailedEventArgs> KillFailedAsync;

    /// <inheritdoc />
    public event EventHandler<TagActionEventArgs> LockSucceeded;

    /// <inheritdoc />
    public event EventHandler<TagActionEventArgs> LockSucceededAsync;

    /// <inheritdoc />
    public event EventHandler<TagActionFailedEventArgs> LockFailed;

    /// <inheritdoc />
    public event EventHandler<TagActionFailedEventArgs> LockFailedAsync;

    /// <inheritdoc />
    public event EventHandler<TagActionEventArgs> StoreKillPasswordSucceeded;

    /// <inheritdoc />
    public event EventHandler<TagActionEventArgs> StoreKillPasswordSucceededAsync;

    /// <inheritdoc />
    public event EventHandler<TagActionFailedEventArgs> StoreKillPasswordFailed;

    /// <inheritdoc />
    public event EventHandler<TagActionFailedEventArgs> StoreKillPasswordFailedAsync;

    /// <inheritdoc />
    public event EventHandler<TagActionEventArgs> StoreAccessPasswordSucceeded;

    /// <inheritdoc />
    public event EventHandler<TagActionEventArgs> StoreAccessPasswordSucceededAsync;

    /// <inheritdoc />
    public event EventHandler<TagActionFailedEventArgs> StoreAccessPasswordFailed;

    /// <inheritdoc />
    public event EventHandler<TagActionFailedEventArgs> StoreAccessPasswordFailedAsync;

    /// <summary>
    /// Called by Lock only after the null, active and transponder-type checks; a DeviceException
    /// thrown here becomes a LockFailed event plus a wrapped rethrow.
    /// </summary>
    protected abstract void LockImpl(ITag tag, EpcLockSpec lockSpec);

    /// <summary>
    /// Called by Kill with a password already checked to be 4 bytes.
    /// </summary>
    protected abstract void KillImpl(ITag tag, byte[] killPassword);

    /// <summary>
    /// Called by StoreAccessPassword; any exception thrown here is turned into a failure event and
    /// a wrapped DeviceException.
    /// </summary>
    protected abstract void StoreAccessPasswordImpl(ITag tag, byte[] accessPassword);

    /// <summary>
    /// Called by StoreKillPassword under the same catch-all rule as StoreAccessPasswordImpl.
    /// </summary>
    protected abstract void StoreKillPasswordImpl(ITag tag, byte[] killPassword);

    /// <summary>
    /// Gets called before new selection masks are assigned via <see cref="SelectionMasks"/>.
    /// </summary>
    /// <param name="selectionMasks">The selection masks that are about to be replaced by the new ones.</param>
    protected virtual void OnSelectionMasksChanging(EpcSelectionMask[] selectionMasks)
    {
    }

    /// <summary>
    /// Gets called when the <see cref="KillSucceeded"/> event occurs.
    /// </summary>
    /// <param name="eventArgs">The event data.</param>
    protected virtual void OnKillSucceeded(TagActionEventArgs eventArgs)
    {
      // The async event is raised before the sync one, and the log line is written only after both
      // calls return, so a throwing sync handler skips the log entry.
      this.AsyncEvent(KillSucceededAsync, eventArgs);
      this.SyncEvent(KillSucceeded, eventArgs);
      // The log uses OriginalIdentifier, while the rethrown exception messages use Identifier.
      _logger.Info("Killing the tag '" + eventArgs.Tag.OriginalIdentifier + "' succeeded.");
    }

    /// <summary>
    /// Gets called when the <see cref="KillFailed"/> event occurs.
    /// </summary>
    /// <param name="eventArgs">The event data.</param>
    protected virtual void OnKillFailed(TagActionFailedEventArgs eventArgs)
    {
      // Same order as the success path: async event, then sync event, then a warning.
      this.AsyncEvent(KillFailedAsync, eventArgs);
      this.SyncEvent(KillFailed, eventArgs);
      // Cause is the exception caught by the public method, so its Message gives the reason in the
      // warning.
      _logger.Warn("Killing the tag '" + eventArgs.Tag.OriginalIdentifier + "' failed with the reason '" + eventArgs.Cause.Message + "'.");
    }

    /// <summary>
    /// Gets called when the <see cref="LockSucceeded"/> event occurs.
    /// </summary>
    /// <param name="eventArgs">The event data.</param>
    protected virtual void OnLockSucceeded(TagActionEventArgs eventArgs)
    {
      this.AsyncEvent(LockSucceededAsync, eventArgs);
      this.SyncEvent(LockSucceeded, eventArgs);
      // Runs inside Lock's try block, after LockImpl has returned.
      _logger.Info("Locking the tag '" + eventArgs.Tag.OriginalIdentifier + "' succeeded.");
    }

    /// <summary>
    /// Gets called when the <see cref="LockFailed"/> event occurs.
    /// </summary>
    /// <param name="eventArgs">The event data.</param>
    protected virtual void OnLockFailed(TagActionFailedEventArgs eventArgs)
    {
      this.AsyncEvent(LockFailedAsync, eventArgs);
      this.SyncEvent(LockFailed, eventArgs);
      // Logged at warning level to match the other failure notifiers.
      _logger.Warn("Locking the tag '" + eventArgs.Tag.OriginalIdentifier + "' failed with the reason '" + eventArgs.Cause.Message + "'.");
    }

    /// <summary>
    /// Gets called when the <see cref="StoreKillPasswordSucceeded"/> event occurs.
    /// </summary>
    /// <param name="eventArgs">The event data.</param>
    protected virtual void OnStoreKillPasswordSucceeded(TagActionEventArgs eventArgs)
    {
      this.AsyncEvent(StoreKillPasswordSucceededAsync, eventArgs);
      this.SyncEvent(StoreKillPasswordSucceeded, eventArgs);
      // Logged after both StoreKillPasswordSucceeded events have been raised.
      _logger.Info("Storing the kill password on tag '" + eventArgs.Tag.OriginalIdentifier + "' succeeded.");
    }

    /// <summary>
    /// Gets called when the <see cref="StoreKillPasswordFailed"/> event occurs.
    /// </summary>
    /// <param name="eventArgs">The event data.</param>
    protected virtual void OnStoreKillPasswordFailed(TagActionFailedEventArgs eventArgs)
    {
      this.AsyncEvent(StoreKillPasswordFailedAsync, eventArgs);
      this.SyncEvent(StoreKillPasswordFailed, eventArgs);
      // Cause may be any exception type here, since StoreKillPassword catches Exception.
      _logger.Warn("Storing the kill password on tag '" + eventArgs.Tag.OriginalIdentifier + "' failed with the reason '" + eventArgs.Cause.Message + "'.");
    }

    /// <summary>
    /// Gets called when the <see cref="StoreAccessPasswordSucceeded"/> event occurs.
    /// </summary>
    /// <param name="eventArgs">The event data.</param>
    protected virtual void OnStoreAccessPasswordSucceeded(TagActionEventArgs eventArgs)
    {
      this.AsyncEvent(StoreAccessPasswordSucceededAsync, eventArgs);
      this.SyncEvent(StoreAccessPasswordSucceeded, eventArgs);
      // Logged after both StoreAccessPasswordSucceeded events have been raised.
      _logger.Info("Storing the access password on tag '" + eventArgs.Tag.OriginalIdentifier + "' succeeded.");
    }

    /// <summary>
    /// Gets called when the <see cref="StoreAccessPasswordFailed"/> event occurs.
    /// </summary>
    /// <param name="eventArgs">The event data.</param>
    protected virtual void OnStoreAccessPasswordFailed(TagActionFailedEventArgs eventArgs)
    {
      this.AsyncEvent(StoreAccessPasswordFailedAsync, eventArgs);
      this.SyncEvent(StoreAccessPasswordFailed, eventArgs);
      // Cause may be any exception type here, since StoreAccessPassword catches Exception.
      _logger.Warn("Storing the access password on tag '" + eventArgs.Tag.OriginalIdentifier + "' failed with the reason '" + eventArgs.Cause.Message + "'.");
    }

    /// <summary>
    /// Backing field for UsedAccessPassword; null or exactly 4 bytes, as enforced by the setter.
    /// </summary>
    private byte[] usedAccessPassword;
    /// <summary>
    /// Starts as an empty array rather than null, so SelectionMasks is never null.
    /// </summary>
    private EpcSelectionMask[] selectionMasks = new EpcSelectionMask[0];

    /// <summary>
    /// The logger is created from the fixed type AbstractEpcGen2Reader, so log entries from every
    /// subclass share this one logger name.
    /// </summary>
    private readonly ILog _logger = LogManager.GetLogger(typeof (AbstractEpcGen2Reader));
  }
}
