/*
 * Disposable reader contract: open by IP and port, identify, start reading, and return lists of
 * ReaderTag.
 */
using System;
using System.Collections.Generic;

namespace ValreDex.Hardware {
    internal interface IReaderConnection : IDisposable {
        bool       Open(string ip, int port);
        string     Identify();
        void       StartReading();
        List<ReaderTag> Read();
    }
}
