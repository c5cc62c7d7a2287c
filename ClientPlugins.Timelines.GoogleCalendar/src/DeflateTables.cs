using System;
using System.IO;

// The obfuscation runtime's decoder parts, declared so that DeflateCodec and ResourceArrays
// compile. Nothing calls them and nothing is decoded: each member that would decode throws.
internal static class DeflateTables
{
	/// <summary>
	/// Shared text of every NotSupportedException thrown in this file, DeflateDecoder's included,
	/// so all of them read the same.
	/// </summary>
	internal const string NotDecoded = "Hidden resources are not decoded in this build.";

	internal static CodeTablePair FixedTables => throw new NotSupportedException(NotDecoded);

	internal static int[] DistanceBase => throw new NotSupportedException(NotDecoded);

	internal static int[] DistanceExtraBits => throw new NotSupportedException(NotDecoded);

	internal static int[] CodeLengthOrder => throw new NotSupportedException(NotDecoded);

	internal static CodeTablePair BuildTables(HuffmanCodeEntry[] literals, HuffmanCodeEntry[] distances) => throw new NotSupportedException(NotDecoded);

	internal static HuffmanNode BuildTree(HuffmanCodeEntry[] entries) => throw new NotSupportedException(NotDecoded);

	internal static HuffmanCodeEntry[] CreateEntries(int[] lengths) => throw new NotSupportedException(NotDecoded);

	internal static void AssignCodes(HuffmanCodeEntry[] entries) => throw new NotSupportedException(NotDecoded);

	internal static void GetLengthBase(int symbol, out int baseLength, out int extraBits) => throw new NotSupportedException(NotDecoded);
}

internal sealed class CodeTablePair
{
	internal HuffmanNode LiteralTree { get; }

	internal HuffmanNode DistanceTree { get; }
}

internal sealed class HuffmanNode
{
	internal bool IsLeaf { get; }

	internal HuffmanNode Zero { get; }

	internal HuffmanNode One { get; }

	internal int Symbol { get; }
}

internal struct HuffmanCodeEntry
{
	internal int Length;
}

internal static class DeflateDecoder
{
	/// <summary>
	/// The throw comes before source is touched, so the stream is neither read nor closed and stays
	/// the caller's to dispose.
	/// </summary>
	internal static Stream Decompress(Stream source) => throw new NotSupportedException(DeflateTables.NotDecoded);
}
