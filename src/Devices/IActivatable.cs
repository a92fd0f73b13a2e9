/*
 * Contract for objects that can be activated, optionally with a timeout, and deactivated, with
 * status changes reported through an event.
 */
namespace Connect.Core.Devices
{
    using System;
    using Connect.Core.Devices.Events;

    public interface IActivatable
    {
        event EventHandler<ActivationStatusChangedEventArgs> ActivationStatusChanged;

        bool Active
        { get; }

        void Activate();

        void Activate(int timeout);

        void Deactivate();
    }
}
