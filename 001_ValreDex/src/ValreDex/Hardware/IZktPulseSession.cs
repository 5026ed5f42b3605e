/*
 * Disposable session contract exposing an identity, a linkage-rule check and an int-returning
 * Pulse.
 */
using System;

namespace ValreDex.Hardware {
    internal interface IZktPulseSession : IDisposable {
        ZktIdentity Identity();

        bool        HasNoLinkageRules();

        int          Pulse(int outputType);
    }
}
