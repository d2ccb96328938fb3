/*
 * Works out how the local NAT maps UDP traffic by sending STUN Binding requests from one local UDP
 * socket to a fixed list of servers, in order, until two reflexive endpoints have come back.
 * DetectNatType drives the loop and picks the NAT label. QueryWithSocket resolves one server,
 * sends the request built by BuildRequest, waits for one reply and hands it to
 * ParseXorMappedAddress, which walks the attributes. Every step appends to one shared
 * StringBuilder, which becomes the result's Detail. Exceptions during querying are caught and
 * logged, so a failure shows up as null endpoints and a log line.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DraroLio.Services
{
    /// <summary>
    /// 轻量 STUN 客户端（RFC 5389），用手动构造的 20 字节 STUN 请求向第三方 STUN 服务器
    /// 发起 Binding 请求，解析 XOR-MAPPED-ADDRESS 属性，从而得到"外网看到的本机出口端口"。
    ///
    /// 关键点：
    /// - 两次查询使用同一个本地 UDP socket（绑定 Any:0，由系统分配端口）。
    /// - 两个不同 STUN 服务器看到的反射地址相同 → 非对称 NAT（EIM / full cone），对 P2P 友好。
    /// - 两个不同 STUN 服务器看到的反射地址不同 → 对称 NAT（symmetric），通常影响 P2P/点对点业务。
    /// - STUN 全失败（超时 / 解析失败）→ UDP 受阻或防火墙普遍屏蔽，标注为 UDP 不可达。
    /// </summary>
    public static class StunClient
    {
        /// <summary>一次 STUN 查询的反射地址结果。</summary>
        public sealed class ReflexiveEndpoint
        {
            /// <summary>
            /// Dotted-decimal IPv4 text and the port in host order, both decoded from the server's
            /// reply; ToString joins them as "ip:port".
            /// </summary>
            public string Ip;
            public int Port;
            public override string ToString() { return Ip + ":" + Port; }
        }

        /// <summary>综合判定结果。</summary>
        public sealed class NatResult
        {
            /// <summary>
            /// NatType holds one of the labels chosen in DetectNatType; E1 and E2 are the first and
            /// second successful replies, and either can be null.
            /// </summary>
            public string NatType;
            public ReflexiveEndpoint E1;
            public ReflexiveEndpoint E2;
            public string Detail;
        }

        private const uint MagicCookie = 0x2112A442;

        /// <summary>
        /// 依次向内置 STUN 服务器发起 Binding 请求，取前两个成功的反射端点判定 NAT 类型。
        /// 服务器顺序：stun.miwifi.com → stun.qq.com → stun.syncthing.net → stun.l.google.com。
        /// </summary>
        public static NatResult DetectNatType(string httpPublicIp)
        {
            var r = new NatResult();
            var log = new StringBuilder();

            // Each entry is a host and its port as text, parsed with int.Parse; the array order is
            // the order in which servers are tried.
            string[][] servers = new string[][]
            {
                new string[] { "stun.miwifi.com", "3478" },
                new string[] { "stun.qq.com", "3478" },
                new string[] { "stun.syncthing.net", "3478" },
                new string[] { "stun.l.google.com", "19302" },
            };

            ReflexiveEndpoint e1 = null, e2 = null;
            string from1 = "", from2 = "";

            try
            {
                // Both queries must go through this one socket, bound once to an OS-chosen port,
                // because comparing the two mappings only shows NAT behaviour when the local
                // endpoint is the same.
                using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    udp.Client.ReceiveTimeout = 3000;

                    // 取前两个能到达的 STUN 服务器
                    int successCount = 0;
                    // Stops after two successes, so later servers are contacted only when earlier
                    // ones fail; if the first fails and the next two answer, the last is never
                    // tried.
                    for (int i = 0; i < servers.Length && successCount < 2; i++)
                    {
                        var re = QueryWithSocket(udp, servers[i][0], int.Parse(servers[i][1]), 3000, log);
                        if (re != null)
                        {
                            // The first success fills e1 and the second fills e2; the host names
                            // are kept only for the log text.
                            if (successCount == 0) { e1 = re; from1 = servers[i][0]; }
                            else { e2 = re; from2 = servers[i][0]; }
                            successCount++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached if, for example, creating the socket fails; classification below still
                // runs on whatever endpoints were collected.
                log.AppendLine("STUN查询异常：" + ex.Message);
            }

            r.E1 = e1;
            r.E2 = e2;

            if (e1 == null && e2 == null)
            {
                r.NatType = "UDP受阻/STUN不可达";
                log.AppendLine("STUN查询全失败，可能是UDP受阻或防火墙严格屏蔽，P2P/视频通话等会受影响。");
            }
            else if (e1 != null && e2 != null)
            {
                if (e1.Ip == e2.Ip && e1.Port == e2.Port)
                {
                    // A null or empty httpPublicIp makes matchHttp false, so the label falls to
                    // the possible multi-level NAT variant.
                    bool matchHttp = !string.IsNullOrEmpty(httpPublicIp) && e1.Ip == httpPublicIp;
                    r.NatType = matchHttp ? "非对称NAT(类似FullCone/较好，P2P兼容好)" : "非对称NAT(反射地址与HTTP公网IP不一致，可能多级NAT)";
                    log.AppendLine("同一本地socket两次STUN查询反射端点一致：" + e1.ToString() + " (" + from1 + "/" + from2 + ")。");
                }
                else
                {
                    r.NatType = "对称NAT(Symmetric，影响P2P/直连业务)";
                    log.AppendLine("同一本地socket两次反射端点不一致，E1=" + e1.ToString() + "(" + from1 + ") E2=" + e2.ToString() + "(" + from2 + ")，判定为对称NAT。");
                }
            }
            else
            {
                // Exactly one endpoint is non-null here; given how the loop fills them, that is
                // e1.
                var only = e1 ?? e2;
                bool matchHttp = !string.IsNullOrEmpty(httpPublicIp) && only.Ip == httpPublicIp;
                r.NatType = matchHttp ? "非对称NAT(类似FullCone/较好)" : "NAT未知(仅一个STUN可达，类型不确切)";
                log.AppendLine("仅一个STUN可达，反射端点：" + only.ToString() + "，建议复测以确认是否对称。");
            }

            if (!string.IsNullOrEmpty(httpPublicIp))
                log.AppendLine("HTTP公网IP：" + httpPublicIp);

            // Trim drops the newline left by the last AppendLine.
            r.Detail = log.ToString().Trim();
            return r;
        }

        /// <summary>
        /// 在已有 UDP socket 上向指定 STUN 服务器发起 Binding 请求，
        /// 返回反射端点或 null（解析失败/超时/响应无效）。
        /// </summary>
        static ReflexiveEndpoint QueryWithSocket(UdpClient udp, string host, int port, int timeoutMs, StringBuilder log)
        {
            try
            {
                // Only the first IPv4 address is used, because the parser below decodes only the
                // IPv4 family.
                var addrs = Dns.GetHostAddresses(host);
                IPAddress selected = null;
                foreach (var a in addrs)
                    if (a.AddressFamily == AddressFamily.InterNetwork) { selected = a; break; }
                if (selected == null)
                {
                    log.AppendLine(host + " 解析失败");
                    return null;
                }

                byte[] req = BuildRequest();
                // This per-query timeout replaces the one set in DetectNatType and bounds the
                // Receive below.
                udp.Client.ReceiveTimeout = timeoutMs;
                udp.Send(req, req.Length, new IPEndPoint(selected, port));

                IPEndPoint remote = null;
                byte[] resp;
                try
                {
                    // Receive reports its timeout as a SocketException, so any SocketException
                    // here is logged as a timeout.
                    resp = udp.Receive(ref remote);
                }
                catch (SocketException)
                {
                    log.AppendLine(host + " 超时");
                    return null;
                }
                // 20 bytes is the fixed STUN header; anything shorter cannot hold one.
                if (resp == null || resp.Length < 20)
                {
                    log.AppendLine(host + " 响应过短");
                    return null;
                }

                var mapped = ParseXorMappedAddress(resp);
                if (mapped == null)
                {
                    log.AppendLine(host + " 无XOR-MAPPED-ADDRESS");
                    return null;
                }

                log.AppendLine(host + " -> " + mapped.ToString());
                return mapped;
            }
            catch (Exception ex)
            {
                log.AppendLine(host + " 异常：" + ex.Message);
                return null;
            }
        }

        /// <summary>发送标准 STUN Binding 请求（20字节：2B类型 2B长度 4B magic 12B 随机txid）。</summary>
        static byte[] BuildRequest()
        {
            byte[] req = new byte[20];
            req[0] = 0x00; req[1] = 0x01; // Binding Request
            // Length is zero because the request carries no attributes after the header.
            req[2] = 0x00; req[3] = 0x00; // Message Length
            req[4] = 0x21; req[5] = 0x12; req[6] = 0xA4; req[7] = 0x42; // Magic Cookie
            // A Guid has 16 bytes; only the first 12 fill the transaction ID at offsets 8 to 19.
            byte[] txid = Guid.NewGuid().ToByteArray();
            Array.Copy(txid, 0, req, 8, 12);
            return req;
        }

        /// <summary>解析 STUN 响应中的 XOR-MAPPED-ADDRESS 属性。</summary>
        static ReflexiveEndpoint ParseXorMappedAddress(byte[] resp)
        {
            try
            {
                // The declared length comes from header bytes 2 and 3, big-endian, and attributes
                // start after the 20-byte header; the loop is bounded by both this length and the
                // real array length.
                int msgLen = (resp[2] << 8) | resp[3];
                int pos = 20;
                int end = 20 + msgLen;
                while (pos + 4 <= end && pos + 4 <= resp.Length)
                {
                    ushort attrType = (ushort)((resp[pos] << 8) | resp[pos + 1]);
                    ushort attrLen = (ushort)((resp[pos + 2] << 8) | resp[pos + 3]);
                    // An attribute whose value would run past the received bytes ends the scan.
                    if (pos + 4 + attrLen > resp.Length) break;

                    // 类型 0x0020 = XOR-MAPPED-ADDRESS; 0x0001 = MAPPED-ADDRESS（部分旧服务器未实现 XOR）
                    bool isXor = (attrType == 0x0020);
                    // The first matching attribute that carries IPv4 is returned, so the order of
                    // attributes in the reply decides between the XOR and plain forms.
                    if (attrType == 0x0020 || attrType == 0x0001)
                    {
                        // The value starts at pos+4; its first byte is reserved and the second is
                        // the address family, where 0x01 means IPv4.
                        byte family = resp[pos + 5];
                        if (family != 0x01) { pos += 4 + attrLen + PadLen(attrLen); continue; } // 仅 IPv4

                        ushort xorPort = (ushort)((resp[pos + 6] << 8) | resp[pos + 7]);
                        // The port is XORed with the cookie's high 16 bits; a wire value of 0x3322
                        // gives 0x3322 ^ 0x2112 = 0x1230, which is port 4656.
                        if (isXor) xorPort ^= 0x2112;

                        byte[] ipBytes = new byte[4];
                        ipBytes[0] = resp[pos + 8]; ipBytes[1] = resp[pos + 9];
                        ipBytes[2] = resp[pos + 10]; ipBytes[3] = resp[pos + 11];
                        // Each address byte is XORed with the matching cookie byte; for example, a
                        // wire byte of 0xE1 becomes 0xE1 ^ 0x21 = 0xC0 = 192.
                        if (isXor)
                        {
                            ipBytes[0] = (byte)(ipBytes[0] ^ 0x21);
                            ipBytes[1] = (byte)(ipBytes[1] ^ 0x12);
                            ipBytes[2] = (byte)(ipBytes[2] ^ 0xA4);
                            ipBytes[3] = (byte)(ipBytes[3] ^ 0x42);
                        }
                        return new ReflexiveEndpoint
                        {
                            Ip = ipBytes[0] + "." + ipBytes[1] + "." + ipBytes[2] + "." + ipBytes[3],
                            Port = xorPort
                        };
                    }

                    pos += 4 + attrLen + PadLen(attrLen);
                }
                // No usable IPv4 attribute was found within the declared length.
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Attribute values are padded to 4-byte boundaries, so the next attribute starts after the
        /// padding; a length of 5 gives 3 bytes of padding and a length of 8 gives 0.
        /// </summary>
        static int PadLen(int len)
        {
            // The outer % 4 turns a padding of 4 into 0 when len is already a multiple of 4.
            int pad = (4 - (len % 4)) % 4;
            return pad;
        }
    }
}
