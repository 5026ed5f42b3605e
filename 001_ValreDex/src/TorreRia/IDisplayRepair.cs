/*
 * Declares an internal set of network-address operations: reading a LanAdapter, ARP lookup, adding
 * temporary or persistent addresses, removing them, and reading or setting a per-store value.
 */
namespace TorreRia {
    internal interface IDisplayRepair {
        LanAdapter Read();
        string     Coexist(string store);
        string     Arp(string ip);
        bool       Probe();
        uint       AddTemporary(string ip);
        void       DeleteTemporary(uint context);
        void       SetCoexist(string store, string value);
        void       AddPersistent(string ip);
        void       RemoveAddress(string ip, string store);
        void       Settle();
        bool       Persistent(string ip);
    }
}
