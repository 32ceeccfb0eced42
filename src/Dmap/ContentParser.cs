/*
 * Decodes a DMAP byte buffer into a tree of ContentNode objects. Parse starts at offset 0 and
 * hands a shared offset to ParseNode, which recurses through container values. The content code
 * bag supplies each node's name and value type.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Dmap
{
    /// <summary>
    /// Parses DMAP: each node is a 4-character code, a 4-byte big-endian length and the value.
    /// </summary>
    public static class ContentParser
    {
        /// <summary>
        /// Parses the first node of the buffer. A code missing from the bag is kept as raw bytes
        /// under its own code, unless strict, where it is refused.
        /// </summary>
        public static ContentNode Parse(ContentCodeBag bag, byte[] buffer, bool strict)
        {
            // Only the first node is read; bytes after its end are ignored.
            int offset = 0;
            return ParseNode(bag, buffer, ref offset, strict);
        }

        private static ContentNode ParseNode(ContentCodeBag bag, byte[] buffer, ref int offset, bool strict)
        {
            string code = Encoding.ASCII.GetString(buffer, offset, 4);
            // The length is big-endian, so bytes 00 00 00 0C give 12 on any host.
            int length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, offset + 4));
            offset += 8;
            // end is where the next sibling begins; it is fixed before the value is read.
            int end = offset + length;

            string name;
            ContentType type;
            // When not strict, a failed lookup still goes on with whatever name and type
            // TryGetCode returned.
            if (!bag.TryGetCode(code, out name, out type) && strict)
            {
                throw new FormatException("Unknown content code " + code);
            }

            object value;
            switch (type)
            {
                case ContentType.Char:
                    value = buffer[offset];
                    break;
                case ContentType.Long:
                    value = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, offset));
                    break;
                case ContentType.LongLong:
                    value = IPAddress.NetworkToHostOrder(BitConverter.ToInt64(buffer, offset));
                    break;
                case ContentType.String:
                    value = Encoding.UTF8.GetString(buffer, offset, length);
                    break;
                case ContentType.Container:
                    List<ContentNode> children = new List<ContentNode>();
                    int childOffset = offset;
                    // Each recursive call advances childOffset past one whole child, so the loop
                    // stops exactly at the container's end.
                    while (childOffset < end)
                    {
                        children.Add(ParseNode(bag, buffer, ref childOffset, strict));
                    }
                    value = children.ToArray();
                    break;
                // Any other type keeps a copy of the value's bytes.
                default:
                    byte[] raw = new byte[length];
                    Array.Copy(buffer, offset, raw, 0, length);
                    value = raw;
                    break;
            }
            // Jumping to end, not past the bytes read, skips the full declared length even when a
            // Char or Long read fewer bytes.
            offset = end;
            return new ContentNode(name, value);
        }
    }
}
