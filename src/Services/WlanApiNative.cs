/*
 * Reads the current Wi-Fi state of this machine through the native WLAN API. QueryFirstConnected
 * is the public entry point. It calls QueryAllInterfaces, which opens a client handle, enumerates
 * the interfaces, walks the native list by pointer arithmetic and calls QueryOne for each
 * interface using that same handle. QueryOne asks for current-connection attributes only when an
 * interface is connected, then turns the SSID, BSSID and PHY type into text. The private structs
 * mirror the native memory layouts, so their field order and sizes set the marshalling offsets.
 * Errors are swallowed, leaving an empty list, a partly filled snapshot or null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace DraroLio.Services
{
    /// <summary>
    /// Windows WLAN API 轻量P/Invoke封装（wlanapi.dll）。
    /// 用于在诊断过程中**实时**采集当前Wi-Fi连接的信号质量(RSSI)、PHY收发速率、SSID、信道等。
    ///
    /// 设计要点：
    /// - 每次查询都重新WlanOpenHandle + WlanEnumInterfaces + WlanQueryInterface，避免长期持有句柄；
    /// - 重点捕获信号质量(0-100)、RX/TX PHY速率(bps)、SSID、BSSID、频段、PHY类型；
    /// - 未连接的网卡只返回描述和连接状态，QueryFirstConnected 返回第一个已连接项；
    /// - 任何失败都静默返回空列表，不影响主流程。
    /// </summary>
    public static class WlanApiNative
    {
        // ---------- P/Invoke ----------

        [DllImport("wlanapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int WlanOpenHandle(
            uint dwClientVersion,
            IntPtr pReserved,
            out uint pdwNegotiatedVersion,
            out IntPtr phClientHandle);

        /// <summary>
        /// Must be called once for each handle that WlanOpenHandle opened; QueryAllInterfaces does
        /// this in its finally block.
        /// </summary>
        [DllImport("wlanapi.dll", SetLastError = true)]
        private static extern int WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        /// <summary>
        /// The interface list returned here is native memory that the caller releases with
        /// WlanFreeMemory.
        /// </summary>
        [DllImport("wlanapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int WlanEnumInterfaces(
            IntPtr hClientHandle,
            IntPtr pReserved,
            out IntPtr ppInterfaceList);

        /// <summary>
        /// OpCode selects what is returned; the buffer in ppData is native memory that the caller
        /// must release with WlanFreeMemory.
        /// </summary>
        [DllImport("wlanapi.dll", SetLastError = true)]
        private static extern int WlanQueryInterface(
            IntPtr hClientHandle,
            ref Guid pInterfaceGuid,
            uint OpCode,
            IntPtr pReserved,
            out uint pdwDataSize,
            out IntPtr ppData,
            IntPtr pWlanOpcodeValueType);

        /// <summary>
        /// Releases buffers from both WlanEnumInterfaces and WlanQueryInterface.
        /// </summary>
        [DllImport("wlanapi.dll", SetLastError = true)]
        private static extern void WlanFreeMemory(IntPtr pMemory);

        // ---------- 常量 ----------
        private const uint WLAN_API_VERSION_2_0 = 2;
        /// <summary>
        /// These WLAN functions return a Win32 error code directly, and 0 means success.
        /// </summary>
        private const int ERROR_SUCCESS = 0;
        /// <summary>
        /// This opcode makes WlanQueryInterface return a WLAN_CONNECTION_ATTRIBUTES block for the
        /// active connection.
        /// </summary>
        private const uint WLAN_INTF_OPCODE_CURRENT_CONNECTION = 5;

        // ---------- 结构 ----------
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WLAN_INTERFACE_INFO
        {
            /// <summary>
            /// Marshalled size of this struct is 16 bytes of GUID, 512 bytes for 256 inline UTF-16
            /// characters and 4 bytes of state, 532 in all; that size is the stride used when
            /// walking the list.
            /// </summary>
            public Guid InterfaceGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strInterfaceDescription;
            public WLAN_INTERFACE_STATE isState;
        }

        /// <summary>
        /// Never marshalled as a whole; its size minus one element's size gives the list header
        /// size, padding included.
        /// </summary>
        private struct WLAN_INTERFACE_INFO_LIST
        {
            /// <summary>
            /// Read directly at offset 0 through Marshal.ReadInt32 rather than through this struct.
            /// </summary>
            public uint dwNumberOfItems;
            public uint dwIndex;
            public WLAN_INTERFACE_INFO InterfaceInfo0; // 非 sizeof，只用于指针算术
        }

        /// <summary>
        /// Values match the native states; only the connected state makes QueryOne fetch connection
        /// details.
        /// </summary>
        private enum WLAN_INTERFACE_STATE : uint
        {
            wlan_interface_state_not_ready = 0,
            wlan_interface_state_connected = 1,
            wlan_interface_state_ad_hoc_network_formed = 2,
            wlan_interface_state_disconnecting = 3,
            wlan_interface_state_disconnected = 4,
            wlan_interface_state_associating = 5,
            wlan_interface_state_discovering = 6,
            wlan_interface_state_authenticating = 7
        }

        /// <summary>
        /// Members after the first take implicit sequential values 1 to 5, in the native order.
        /// </summary>
        private enum WLAN_CONNECTION_MODE : uint
        {
            wlan_connection_mode_profile = 0,
            wlan_connection_mode_temporary_profile,
            wlan_connection_mode_discovery_secure,
            wlan_connection_mode_discovery_unsecure,
            wlan_connection_mode_auto,
            wlan_connection_mode_invalid
        }

        /// <summary>
        /// Native values are cast straight into this enum, so the numbers must match; values not
        /// listed here reach the default branches of PhyToString and PhyToBand.
        /// </summary>
        private enum DOT11_PHY_TYPE : uint
        {
            dot11_phy_type_unknown = 0,
            dot11_phy_type_fhss = 1,
            dot11_phy_type_dsss = 2,
            dot11_phy_type_irbaseband = 3,
            dot11_phy_type_ofdm = 4,
            dot11_phy_type_hrdsss = 5,
            dot11_phy_type_erp = 6,
            dot11_phy_type_ht = 7,
            dot11_phy_type_vht = 8,
            dot11_phy_type_dmg = 9,
            dot11_phy_type_he = 10,   // Wi-Fi 6
            dot11_phy_type_eht = 11   // Wi-Fi 7
        }

        private enum DOT11_BSS_TYPE : uint
        {
            dot11_BSS_type_infrastructure = 1,
            dot11_BSS_type_independent = 2,
            dot11_BSS_type_any = 3
        }

        // DOT11_SSID（长度 + 32字节）
        private struct DOT11_SSID
        {
            /// <summary>
            /// Number of meaningful bytes in ucSSID; SsidToString reads only that many.
            /// </summary>
            public uint uSSIDLength;
            /// <summary>
            /// A fixed 32-byte inline array, so the fields after the SSID keep their native
            /// offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ucSSID;
        }

        // DOT11_MAC_ADDRESS（6字节固定数组）
        [StructLayout(LayoutKind.Sequential, Size = 6)]
        private struct DOT11_MAC_ADDRESS
        {
            /// <summary>
            /// Size = 6 keeps this at exactly six bytes with no padding; MacToString prints b0
            /// first.
            /// </summary>
            public byte b0, b1, b2, b3, b4, b5;
        }

        /// <summary>
        /// Embedded by value in WLAN_CONNECTION_ATTRIBUTES, so field order here sets where signal
        /// quality and rates are read from.
        /// </summary>
        private struct WLAN_ASSOCIATION_ATTRIBUTES
        {
            public DOT11_SSID dot11Ssid;
            public DOT11_BSS_TYPE dot11BssType;
            public DOT11_MAC_ADDRESS dot11Bssid;
            public DOT11_PHY_TYPE dot11PhyType;
            public uint uDot11PhyIndex;
            public uint wlanSignalQuality;
            public uint ulRxRate;   // bps
            public uint ulTxRate;   // bps
        }

        // DOT11_AUTH_ALGORITHM/DOT11_CIPHER_ALGORITHM 是 enum，在 C# 中直接用 uint 占位
        private struct WLAN_SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// UnmanagedType.Bool marshals a 4-byte Win32 BOOL, so the fields after it stay
            /// aligned.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool bSecurityEnabled;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bOneXEnabled;
            public uint dot11AuthAlgorithm;  // enum 值为 uint
            public uint dot11CipherAlgorithm;
        }

        /// <summary>
        /// CharSet.Unicode makes the 256-character profile name take 512 bytes inline, which sets
        /// the offset of the association attributes after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WLAN_CONNECTION_ATTRIBUTES
        {
            public WLAN_INTERFACE_STATE isState;
            public WLAN_CONNECTION_MODE wlanConnectionMode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strProfileName;
            public WLAN_ASSOCIATION_ATTRIBUTES wlanAssociationAttributes;
            public WLAN_SECURITY_ATTRIBUTES wlanSecurityAttributes;
        }

        // ---------- 主API ----------

        /// <summary>
        /// 输出结构：一份"实时 Wi-Fi 状态快照"。
        /// 若无连接或采集失败，返回 null 或部分为空的对象。
        /// </summary>
        public sealed class WifiRealtimeInfo
        {
            public string InterfaceDescription;
            /// <summary>
            /// When false, only InterfaceDescription is filled and every other field keeps its
            /// default.
            /// </summary>
            public bool Connected;
            public string Ssid;         // SSID（UTF-8解码）
            public string Bssid;        // 接入点MAC "AA-BB-CC-DD-EE-FF"
            public uint SignalQuality;  // 0-100%（Windows原生信号质量）
            public uint RxRateBps;      // 下行PHY速率 bps
            public uint TxRateBps;      // 上行PHY速率 bps
            public string PhyType;      // 例如 "802.11ax"
            public string Band;         // "2.4G" / "2.4G/5G" / "5G/6G" / "2.4G/5G/6G"（按PHY推断）

            public override string ToString()
            {
                // Rates are shown in units of a million with one decimal, so 866700000 prints as
                // "866.7Mbps".
                if (!Connected) return InterfaceDescription + " 未连接";
                return InterfaceDescription
                    + " SSID=" + Ssid + " BSSID=" + Bssid
                    + " Signal=" + SignalQuality
                    + " RX=" + (RxRateBps / 1000000.0).ToString("0.0") + "Mbps"
                    + " TX=" + (TxRateBps / 1000000.0).ToString("0.0") + "Mbps"
                    + " " + PhyType + " " + Band;
            }
        }

        /// <summary>
        /// 查询所有无线网卡的实时连接状态，失败返回空列表。
        /// </summary>
        private static List<WifiRealtimeInfo> QueryAllInterfaces()
        {
            // Always returned, even after a failure, so callers receive an empty list rather than
            // null.
            var list = new List<WifiRealtimeInfo>();
            // Zero means nothing was allocated, so finally frees only what was actually obtained.
            IntPtr hClient = IntPtr.Zero;
            IntPtr pIfList = IntPtr.Zero;

            try
            {
                uint negotiatedVersion;
                int hr = WlanOpenHandle(WLAN_API_VERSION_2_0, IntPtr.Zero, out negotiatedVersion, out hClient);
                // Early returns still pass through finally, which closes any handle already
                // opened.
                if (hr != ERROR_SUCCESS) return list;

                hr = WlanEnumInterfaces(hClient, IntPtr.Zero, out pIfList);
                if (hr != ERROR_SUCCESS) return list;

                // The header size is computed instead of hardcoded, so it follows the marshaller's
                // layout of the two uints plus any padding.
                int sizeOfHeader = Marshal.SizeOf(typeof(WLAN_INTERFACE_INFO_LIST))
                    - Marshal.SizeOf(typeof(WLAN_INTERFACE_INFO));
                // The native count is a DWORD, read as Int32 and reinterpreted as unsigned.
                uint count = (uint)Marshal.ReadInt32(pIfList); // 第一个 uint = count

                // 指向 InterfaceInfo0 数组首地址：pIfList + 头部大小
                // dwNumberOfItems 在 offset 0，InterfaceInfo0 从 offset 8 开始
                IntPtr pInterfaces = new IntPtr(pIfList.ToInt64() + sizeOfHeader);
                int stride = Marshal.SizeOf(typeof(WLAN_INTERFACE_INFO));

                // A long index keeps i * stride in 64-bit arithmetic for the address calculation.
                for (long i = 0; i < count; i++)
                {
                    // Item i lies i strides past the array start; with a 532-byte stride, item 2
                    // starts 1064 bytes in.
                    IntPtr pItem = new IntPtr(pInterfaces.ToInt64() + i * stride);
                    var item = (WLAN_INTERFACE_INFO)Marshal.PtrToStructure(pItem, typeof(WLAN_INTERFACE_INFO));

                    // QueryOne must run inside this loop, while hClient is still open; the item
                    // was copied into managed memory, so freeing pIfList later does not affect it.
                    WifiRealtimeInfo info = QueryOne(hClient, item.InterfaceGuid, item.strInterfaceDescription, item.isState);
                    list.Add(info);
                }
            }
            catch { /* 静默忽略 */ }
            finally
            {
                // The list buffer is freed before the handle that produced it is closed.
                if (pIfList != IntPtr.Zero) WlanFreeMemory(pIfList);
                if (hClient != IntPtr.Zero) WlanCloseHandle(hClient, IntPtr.Zero);
            }

            return list;
        }

        private static WifiRealtimeInfo QueryOne(IntPtr hClient, Guid guid, string desc, WLAN_INTERFACE_STATE state)
        {
            var info = new WifiRealtimeInfo();
            info.InterfaceDescription = desc;
            info.Connected = (state == WLAN_INTERFACE_STATE.wlan_interface_state_connected);
            // A disconnected interface costs no native query.
            if (!info.Connected) return info;

            IntPtr pData = IntPtr.Zero;
            uint dataSize;
            // A ref argument needs an assignable variable, so the by-value parameter is copied.
            Guid guidLocal = guid; // ref 参数使用局部副本
            try
            {
                int hr = WlanQueryInterface(hClient, ref guidLocal,
                    WLAN_INTF_OPCODE_CURRENT_CONNECTION, IntPtr.Zero,
                    out dataSize, out pData, IntPtr.Zero);
                // On failure the snapshot stays marked connected, with zero rates and null
                // strings.
                if (hr != ERROR_SUCCESS || pData == IntPtr.Zero) return info;

                // PtrToStructure copies the native data into a managed struct, so pData can be
                // freed in finally while the copied values stay valid.
                var attrs = (WLAN_CONNECTION_ATTRIBUTES)Marshal.PtrToStructure(
                    pData, typeof(WLAN_CONNECTION_ATTRIBUTES));
                var assoc = attrs.wlanAssociationAttributes;

                info.SignalQuality = assoc.wlanSignalQuality;   // 0-100%
                info.RxRateBps = assoc.ulRxRate;
                info.TxRateBps = assoc.ulTxRate;

                // SSID: UTF-8 解码
                info.Ssid = SsidToString(assoc.dot11Ssid);

                // BSSID: 6字节 -> "AA-BB-CC-DD-EE-FF"
                info.Bssid = MacToString(assoc.dot11Bssid);

                // PHY类型映射
                info.PhyType = PhyToString(assoc.dot11PhyType);
                info.Band = PhyToBand(assoc.dot11PhyType);
            }
            catch { /* 静默忽略 */ }
            finally
            {
                if (pData != IntPtr.Zero) WlanFreeMemory(pData);
            }
            return info;
        }

        /// <summary>
        /// A length outside 1 to 32, or any exception, yields an empty string; the bytes are
        /// decoded as UTF-8.
        /// </summary>
        private static string SsidToString(DOT11_SSID ssid)
        {
            try
            {
                int len = (int)ssid.uSSIDLength;
                if (len <= 0 || len > 32) return "";
                byte[] bytes = new byte[len];
                Array.Copy(ssid.ucSSID, bytes, len);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits, joined by hyphens, as in
        /// "0A-1B-2C-3D-4E-5F".
        /// </summary>
        private static string MacToString(DOT11_MAC_ADDRESS mac)
        {
            return string.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}",
                mac.b0, mac.b1, mac.b2, mac.b3, mac.b4, mac.b5);
        }

        private static string PhyToString(DOT11_PHY_TYPE t)
        {
            switch (t)
            {
                case DOT11_PHY_TYPE.dot11_phy_type_fhss: return "FHSS";
                case DOT11_PHY_TYPE.dot11_phy_type_dsss: return "DSSS";
                case DOT11_PHY_TYPE.dot11_phy_type_ofdm: return "OFDM(802.11a)";
                case DOT11_PHY_TYPE.dot11_phy_type_hrdsss: return "HRDSSS(802.11b)";
                case DOT11_PHY_TYPE.dot11_phy_type_erp: return "ERP(802.11g)";
                case DOT11_PHY_TYPE.dot11_phy_type_ht: return "802.11n";
                case DOT11_PHY_TYPE.dot11_phy_type_vht: return "802.11ac";
                case DOT11_PHY_TYPE.dot11_phy_type_dmg: return "802.11ad";
                case DOT11_PHY_TYPE.dot11_phy_type_he: return "802.11ax";
                case DOT11_PHY_TYPE.dot11_phy_type_eht: return "802.11be";
                // The enum's ToString gives its member name, such as that of irbaseband, or the
                // bare number when the value is not declared.
                default: return "未知(" + t + ")";
            }
        }

        /// <summary>
        /// Gives a band guess from the PHY type alone; FHSS, IR baseband, DMG and unknown values
        /// give an empty string.
        /// </summary>
        private static string PhyToBand(DOT11_PHY_TYPE t)
        {
            switch (t)
            {
                case DOT11_PHY_TYPE.dot11_phy_type_dsss:
                case DOT11_PHY_TYPE.dot11_phy_type_hrdsss:
                case DOT11_PHY_TYPE.dot11_phy_type_erp:
                    return "2.4G";
                case DOT11_PHY_TYPE.dot11_phy_type_ht:
                    return "2.4G/5G";
                // OFDM and 802.11ac are both given as 5G/6G.
                case DOT11_PHY_TYPE.dot11_phy_type_ofdm:
                case DOT11_PHY_TYPE.dot11_phy_type_vht:
                    return "5G/6G";
                case DOT11_PHY_TYPE.dot11_phy_type_he:
                case DOT11_PHY_TYPE.dot11_phy_type_eht:
                    // 802.11ax/be run on 2.4G, 5G and 6G, so the PHY type alone cannot tell which.
                    return "2.4G/5G/6G";  // HE/EHT 三个频段都可能，此处保守标注
                default: return "";
            }
        }

        /// <summary>
        /// 取第一个已连接的无线网卡快照，无则返回 null。
        /// </summary>
        public static WifiRealtimeInfo QueryFirstConnected()
        {
            // Returns the first connected adapter in enumeration order, or null when none is
            // connected or the query failed and returned an empty list.
            var all = QueryAllInterfaces();
            foreach (var info in all)
            {
                if (info.Connected) return info;
            }
            return null;
        }
    }
}
