/*
 * Adds per-address block filters through the Windows Filtering Platform user-mode API. Open starts
 * a dynamic engine session with a sublayer of its own. BlockIp builds a remote-address condition
 * in unmanaged memory, adds a filter at the IPv4 or IPv6 connect layer, and stores the filter id
 * under the address text. Dispose closes the session, which drops every filter at once. _gate
 * serialises the filter map and the native calls in BlockIp with Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace BrateLin.IpGuard
{
    /// <summary>
    /// Blocks outbound connections to single remote IPs with Windows Filtering Platform filters at
    /// the ALE connect layers, in a dynamic session: every filter goes away when the session is
    /// closed (Dispose) or the process ends.
    /// </summary>
    public sealed class WfpIpBlocker : IDisposable
    {
        /// <summary>
        /// Zero means no open session, and BlockIp refuses to act while it is zero.
        /// </summary>
        private IntPtr _engine = IntPtr.Zero;
        /// <summary>
        /// A fresh key per instance, so each session adds its own sublayer and its filters never
        /// land in another run's sublayer.
        /// </summary>
        private readonly Guid _subLayer = Guid.NewGuid();
        /// <summary>
        /// Maps the normalised address text to its WFP filter id; it is used for the duplicate
        /// check and for Count.
        /// </summary>
        private readonly Dictionary<string, ulong> _filters = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new object();

        private static readonly Guid LayerConnectV4 = new Guid("c38d57d1-05a7-4c33-904f-7fbceee60e82");
        private static readonly Guid LayerConnectV6 = new Guid("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
        private static readonly Guid ConditionRemoteAddress = new Guid("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
        private const uint RPC_C_AUTHN_WINNT = 10, FWPM_SESSION_FLAG_DYNAMIC = 1;
        private const uint FWP_EMPTY = 0, FWP_UINT32 = 3, FWP_BYTE_ARRAY16_TYPE = 11, FWP_MATCH_EQUAL = 0;
        private const uint FWP_ACTION_BLOCK = 0x1001;

        /// <summary>Number of IPs blocked in this session.</summary>
        public int Count { get { lock (_gate) return _filters.Count; } }

        public bool Open()
        {
            // Any exception, such as the native library being absent, is reported as a failed
            // open.
            try
            {
                var session = new FWPM_SESSION0 { sessionKey = Guid.NewGuid(), flags = FWPM_SESSION_FLAG_DYNAMIC, displayData = new FWPM_DISPLAY_DATA0 { name = "BrateLin IP guard" } };
                // A nonzero return is a Win32 error code. The handle is reset so the object stays
                // in the closed state.
                if (FwpmEngineOpen0(null, RPC_C_AUTHN_WINNT, IntPtr.Zero, ref session, out _engine) != 0) { _engine = IntPtr.Zero; return false; }
                var sub = new FWPM_SUBLAYER0 { subLayerKey = _subLayer, weight = 0x100, displayData = new FWPM_DISPLAY_DATA0 { name = "BrateLin IP guard blocks" } };
                // If the sublayer cannot be added, Dispose closes the half-opened session and Open
                // reports failure.
                if (FwpmSubLayerAdd0(_engine, ref sub, IntPtr.Zero) != 0) { Dispose(); return false; }
                return true;
            }
            catch (Exception) { _engine = IntPtr.Zero; return false; }
        }

        /// <summary>Adds a block filter for ip; true when a new filter was added.</summary>
        public bool BlockIp(string ip)
        {
            IPAddress a;
            // Returns false when there is no session or when the text is not an address.
            if (_engine == IntPtr.Zero || !IPAddress.TryParse(ip, out a)) return false;
            if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();   // IPv4 traffic only meets a V4 filter
            lock (_gate)
            {
                if (_filters.ContainsKey(a.ToString())) return false;
                bool v4 = a.AddressFamily == AddressFamily.InterNetwork;
                byte[] b = a.GetAddressBytes();
                IntPtr v6 = IntPtr.Zero, cond = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0)));
                try
                {
                    var c = new FWPM_FILTER_CONDITION0 { fieldKey = ConditionRemoteAddress, matchType = FWP_MATCH_EQUAL };
                    if (v4)
                    {
                        c.conditionValue.type = FWP_UINT32;
                        c.conditionValue.value = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
                    }
                    else
                    {
                        // IPv6 values are passed by pointer: the 16 bytes are copied to unmanaged
                        // memory and the union holds that address.
                        v6 = Marshal.AllocHGlobal(16);
                        Marshal.Copy(b, 0, v6, 16);
                        c.conditionValue.type = FWP_BYTE_ARRAY16_TYPE;
                        c.conditionValue.value = (ulong)v6.ToInt64();
                    }
                    // The condition is copied into unmanaged memory because the filter refers to
                    // it through a pointer.
                    Marshal.StructureToPtr(c, cond, false);
                    // An empty weight leaves the choice of weight to the filter engine. The
                    // filter's single condition is the equality on the remote address.
                    var f = new FWPM_FILTER0
                    {
                        filterKey = Guid.NewGuid(),
                        displayData = new FWPM_DISPLAY_DATA0 { name = "BrateLin IP guard: block " + a },
                        layerKey = v4 ? LayerConnectV4 : LayerConnectV6,
                        subLayerKey = _subLayer,
                        weight = new FWP_VALUE0 { type = FWP_EMPTY },
                        numFilterConditions = 1,
                        filterCondition = cond,
                        action = new FWPM_ACTION0 { type = FWP_ACTION_BLOCK },
                    };
                    ulong id;
                    // On failure nothing is recorded, so a later call can try the same address
                    // again.
                    if (FwpmFilterAdd0(_engine, ref f, IntPtr.Zero, out id) != 0) return false;
                    _filters[a.ToString()] = id;
                    return true;
                }
                finally
                {
                    // Both buffers are freed once FwpmFilterAdd0 has returned, on success and on
                    // failure alike.
                    Marshal.FreeHGlobal(cond);
                    if (v6 != IntPtr.Zero) Marshal.FreeHGlobal(v6);
                }
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Closing a dynamic session removes every filter and the sublayer it added, so the
                // map is simply cleared. A second call finds the handle zero and only clears an
                // empty map.
                if (_engine != IntPtr.Zero) { try { FwpmEngineClose0(_engine); } catch { } _engine = IntPtr.Zero; }
                _filters.Clear();
            }
        }

        // ---- fwpuclnt interop --------------------------------------------------------------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FWPM_DISPLAY_DATA0 { public string name; public string description; }

        /// <summary>
        /// These structs are passed by reference to native code, so field order and types must keep
        /// matching the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FWPM_SESSION0
        {
            public Guid sessionKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags, txnWaitTimeoutInMSec, processId;
            public IntPtr sid;
            public string username;
            public int kernelMode;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FWP_BYTE_BLOB { public uint size; public IntPtr data; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FWPM_SUBLAYER0
        {
            public Guid subLayerKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public IntPtr providerKey;
            public FWP_BYTE_BLOB providerData;
            public ushort weight;
        }

        // FWP_VALUE0 / FWP_CONDITION_VALUE0: a type and an 8-byte union (the value, or a pointer to it).
        [StructLayout(LayoutKind.Sequential)]
        private struct FWP_VALUE0 { public uint type; public ulong value; }

        [StructLayout(LayoutKind.Sequential)]
        private struct FWPM_FILTER_CONDITION0 { public Guid fieldKey; public uint matchType; public FWP_VALUE0 conditionValue; }

        [StructLayout(LayoutKind.Sequential)]
        private struct FWPM_ACTION0 { public uint type; public Guid filterType; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FWPM_FILTER0
        {
            public Guid filterKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public IntPtr providerKey;
            public FWP_BYTE_BLOB providerData;
            public Guid layerKey, subLayerKey;
            public FWP_VALUE0 weight;
            public uint numFilterConditions;
            public IntPtr filterCondition;
            public FWPM_ACTION0 action;
            public ulong providerContextKey0, providerContextKey1;   // union { UINT64 rawContext; GUID providerContextKey; }
            public IntPtr reserved;
            public ulong filterId;
            public FWP_VALUE0 effectiveWeight;
        }

        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmEngineOpen0(string serverName, uint authnService, IntPtr authIdentity, ref FWPM_SESSION0 session, out IntPtr engineHandle);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmEngineClose0(IntPtr engineHandle);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmSubLayerAdd0(IntPtr engineHandle, ref FWPM_SUBLAYER0 subLayer, IntPtr sd);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmFilterAdd0(IntPtr engineHandle, ref FWPM_FILTER0 filter, IntPtr sd, out ulong id);
    }
}
