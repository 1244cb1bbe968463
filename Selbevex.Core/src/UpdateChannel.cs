/*
 * Declares two update channels, Release as zero and Beta as one, so Release is the enum's default
 * value.
 */
using System.Collections.Frozen;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbevex.Core
{
    public enum UpdateChannel
    {
        Release = 0,
        Beta = 1
    }
}
