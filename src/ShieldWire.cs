/*
 * Defines the wire format between agents and the host: requests are JSON objects of exactly
 * version, requestId, method and params, sent over a message-mode pipe as a 4-byte little-endian
 * length followed by the body. ReadAsync insists that header and body arrive as one pipe message,
 * and ParseRequest then validates size, UTF-8, depth, duplicate keys and each field before
 * returning a detached copy of the root.
 */
using System.Buffers.Binary;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalteTro.NativePeerIdentity
{
    public sealed record VerifiedPipeRequest(string ConnectionId, AttestedAgent Peer, JsonElement Request);

    /// <summary>
    /// A pipe client whose AppContainer package SID is attested to AgentId and whose user is the owner.
    /// </summary>
    public sealed record AttestedAgent(string AgentId, string AppContainerSid, string OwnerSid);

    public static class AgentWire
    {
        public const int RequestLimit = 16384;
        public const int ResponseLimit = 262144;

        public static JsonElement ParseRequest(byte[] bytes)
        {
            // A body under 2 bytes cannot hold a JSON object, so it is rejected before decoding.
            if (bytes.Length < 2 || bytes.Length > RequestLimit) throw new SecurityException("Invalid request");
            // The strict decoder throws on invalid UTF-8 instead of substituting characters, and
            // nesting deeper than 32 fails parsing.
            using var document = JsonDocument.Parse(Utf8.GetString(bytes), new JsonDocumentOptions { MaxDepth = 32 });
            var root = document.RootElement;
            // Duplicates are rejected at every depth first, so the set comparison below implies
            // exactly four properties.
            NoDuplicateProperties(root);
            var names = new HashSet<string>(StringComparer.Ordinal);
            if (root.ValueKind != JsonValueKind.Object) throw new SecurityException("Invalid request");
            foreach (var property in root.EnumerateObject()) names.Add(property.Name);
            // Each check short-circuits: version must be the integer 1, requestId 1–128 chars from
            // letters, digits and ".:_-", method one of the known names, params an object.
            if (!names.SetEquals(new[] { "version", "requestId", "method", "params" }) ||
                !root.GetProperty("version").TryGetInt32(out var version) || version != 1 ||
                root.GetProperty("requestId").ValueKind != JsonValueKind.String ||
                !Regex.IsMatch(root.GetProperty("requestId").GetString()!, "\\A[A-Za-z0-9._:-]{1,128}\\z") ||
                root.GetProperty("method").ValueKind != JsonValueKind.String ||
                !Methods.Contains(root.GetProperty("method").GetString()!) ||
                root.GetProperty("params").ValueKind != JsonValueKind.Object)
                throw new SecurityException("Invalid request");
            // Clone detaches the element from the document, which is disposed when this method
            // returns.
            return root.Clone();
        }

        private static void NoDuplicateProperties(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Object)
            {
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    if (!names.Add(property.Name)) throw new SecurityException("Duplicate JSON property");
                    NoDuplicateProperties(property.Value);
                }
            }
            else if (value.ValueKind == JsonValueKind.Array)
            {
                foreach (var child in value.EnumerateArray()) NoDuplicateProperties(child);
            }
        }

        /// <summary>
        /// A 100-byte body becomes 104 bytes with header 64 00 00 00; bodies outside 2..limit are
        /// refused.
        /// </summary>
        public static byte[] Frame(byte[] body, int limit)
        {
            if (body.Length < 2 || body.Length > limit) throw new SecurityException("Invalid frame");
            var framed = new byte[body.Length + 4];
            BinaryPrimitives.WriteUInt32LittleEndian(framed, (uint)body.Length);
            body.CopyTo(framed, 4);
            return framed;
        }

        public static async Task<byte[]> ReadAsync(System.IO.Pipes.PipeStream pipe, int limit, CancellationToken cancellation)
        {
            var header = new byte[4];
            await ReadExactMessagePart(pipe, header, cancellation).ConfigureAwait(false);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
            // The header must not end the message, since the body belongs to the same pipe
            // message; the declared length is checked against the limit before allocating.
            if (length < 2u || length > limit || pipe.IsMessageComplete) throw new SecurityException("Invalid frame length");
            var body = new byte[length];
            await ReadExactMessagePart(pipe, body, cancellation).ConfigureAwait(false);
            // After the body the message must be complete, so a writer cannot append extra bytes
            // after the declared length.
            if (!pipe.IsMessageComplete) throw new SecurityException("Trailing frame bytes");
            return body;
        }

        private static async Task ReadExactMessagePart(System.IO.Pipes.PipeStream pipe, byte[] target, CancellationToken cancellation)
        {
            var offset = 0;
            while (offset < target.Length)
            {
                var read = await pipe.ReadAsync(target.AsMemory(offset), cancellation).ConfigureAwait(false);
                // Zero bytes means the peer closed the pipe mid-frame.
                if (read == 0) throw new EndOfStreamException();
                offset += read;
                // A message boundary before the buffer is full means the sender framed a shorter
                // message than the length claimed.
                if (offset != target.Length && pipe.IsMessageComplete) throw new SecurityException("Truncated message");
            }
        }

        private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        private static readonly HashSet<string> Methods = new(StringComparer.Ordinal)
        {
            "profile",
            "listWebMcpTools",
            "listAccess",
            "requestAccess",
            "useCredential",
            "recentActivity",
            "revokeAccess",
        };
    }
}
