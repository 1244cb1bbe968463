/*
 * Immutable value pairing an identifier with two Channel values, Was and Now.
 */
using System;

namespace Selbevex.Core;

public sealed record ChannelSwap(Guid Id, Channel Was, Channel Now);
