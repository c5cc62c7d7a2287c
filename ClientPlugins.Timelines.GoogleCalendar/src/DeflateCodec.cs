/*
 * Decompresses a Deflate-style bit stream from a source stream and writes the decoded bytes to a
 * destination. CopyStream pulls chunks from a ValueSource, which alternates between reading a
 * block header and decoding that block's data until the block flagged as last is finished.
 * ValueSource reads bits through InputBitReader and records every byte it emits in an
 * OutputWindow, so later length/distance matches can copy from recent output. A match that does
 * not fit the caller's buffer is kept in pendingLength and pendingDistance and finished on the
 * next Read.
 */
using System;
using System.IO;

internal sealed class DeflateCodec
{
	public static void CopyStream(Stream source, Stream destination)
	{
		var buffer = new byte[81920];
		var reader = new ValueSource(source);
		int read;
		// Read returns 0 only once the final block is exhausted, which ends the copy.
		while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
		{
			destination.Write(buffer, 0, read);
		}
	}

	public sealed class ValueSource
	{
		private InputBitReader input;

		private CodeTablePair tables;

		private bool lastBlock;

		private int storedRemaining;

		private long blockStart;

		private long blockPosition;

		private bool endOfStream;

		private int pendingLength;

		private bool endOfBlock;

		private OutputWindow window = new OutputWindow(32769);

		/// <summary>
		/// A negative blockType means no block is in progress, so Read must read a header before
		/// decoding any more data.
		/// </summary>
		private int blockType = -1;

		/// <summary>
		/// These two fields hold the unfinished part of a length/distance match between Read calls.
		/// </summary>
		private int pendingDistance = -1;

		public ValueSource(Stream source)
		{
			input = new InputBitReader(source);
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			if (count == 0 || endOfStream)
			{
				return 0;
			}
			int total = 0;
			while (total < count)
			{
				// Reads headers while no block is active; ReadBlockHeader returns false only after
				// the last block has been consumed, which sets endOfStream.
				for (; blockType < 0 && !endOfStream; endOfStream = !this.ReadBlockHeader())
				{
				}
				if (endOfStream)
				{
					break;
				}
				int read = this.ReadBlockData(buffer, offset + total, count - total);
				// Zero bytes means the current block is used up (stored length spent or end symbol
				// already seen), so the type is cleared and the next pass reads a new header.
				if (read <= 0)
				{
					blockType = -1;
					continue;
				}
				total += read;
			}
			return total;
		}

		private bool ReadBlockHeader()
		{
			if (lastBlock)
			{
				return false;
			}
			blockStart = input.TotalBitsRead;
			lastBlock = (input.ReadBits(1) > 0);
			blockType = input.ReadBits(4);
			if (blockType == 4)
			{
				input.AlignToByte();
				int length = input.ReadBits(16) ^ 50089;
				storedRemaining = length;
				tables = null;
				endOfBlock = true;
			}
			else if (blockType == 7)
			{
				storedRemaining = 0;
				tables = DeflateTables.FixedTables;
				endOfBlock = false;
			}
			else if (blockType == 1)
			{
				HuffmanCodeEntry[] literals, distances;
				ReadDynamicTables(input, out literals, out distances);
				storedRemaining = 0;
				tables = DeflateTables.BuildTables(literals, distances);
				endOfBlock = false;
			}
			blockPosition = input.TotalBitsRead;
			return true;
		}

		private int ReadBlockData(byte[] buffer, int offset, int count)
		{
			int start = offset;
			if (blockType == 4)
			{
				if (storedRemaining > 0)
				{
					int chunk = Math.Min(count, storedRemaining);
					input.ReadBytes(buffer, offset, chunk);
					window.WriteBytes(buffer, offset, chunk);
					storedRemaining -= chunk;
					count -= chunk;
					offset += chunk;
				}
			}
			else if (!endOfBlock)
			{
				// Finishes a match left over from the previous call before decoding new symbols,
				// so output stays in order.
				if (pendingLength > 0)
				{
					this.CopyMatch(buffer, ref offset, ref count);
				}
				if (count > 0)
				{
					int distance;
					do
					{
						int symbol = DecodeSymbol(input, tables.LiteralTree);
						endOfBlock = (symbol == 256);
						if (endOfBlock)
						{
							break;
						}
						if (symbol < 256)
						{
							buffer[offset++] = (byte)symbol;
							count--;
							window.WriteByte((byte)symbol);
							continue;
						}
						// Symbols 257 to 285 start a match: extra length bits come first, then a
						// distance code and its extra bits.
						if (symbol <= 285)
						{
							int length = ReadLength(input, symbol);
							distance = ReadDistance(input, tables.DistanceTree);
							pendingLength = length;
							pendingDistance = distance;
							this.CopyMatch(buffer, ref offset, ref count);
						}
					}
					while (count > 0);
				}
			}
			blockPosition = input.TotalBitsRead;
			return offset - start;
		}

		/// <summary>
		/// Copies up to count bytes of the pending match and leaves the rest in pendingLength. A
		/// match can overlap its own output: with distance 3, length 7 and recent bytes "abc", the
		/// 3-byte chunk is written twice and then 1 byte, giving "abcabca". Each copy goes back
		/// into the window too.
		/// </summary>
		private void CopyMatch(byte[] buffer, ref int offset, ref int count)
		{
			int length = Math.Min(pendingLength, count);
			byte[] chunk = window.ReadRecent(pendingDistance, Math.Min(length, pendingDistance));
			count -= length;
			pendingLength -= length;
			while (length > chunk.Length)
			{
				Array.Copy(chunk, 0, buffer, offset, chunk.Length);
				offset += chunk.Length;
				length -= chunk.Length;
				window.WriteBytes(chunk, 0, chunk.Length);
			}
			Array.Copy(chunk, 0, buffer, offset, length);
			offset += length;
			window.WriteBytes(chunk, 0, length);
		}

		/// <summary>
		/// Returns false if the stream ends before count bytes have been decoded.
		/// </summary>
		public bool SkipBytes(int count)
		{
			byte[] buffer = new byte[1024];
			int read;
			while (count > 0 && (read = this.Read(buffer, 0, Math.Min(1024, count))) > 0)
			{
				count -= read;
			}
			return count <= 0;
		}

		public void DrainOutput()
		{
			byte[] buffer = new byte[1024];
			while (this.Read(buffer, 0, 1024) > 0)
			{
			}
		}

		/// <summary>
		/// Walks the tree one input bit at a time. A null child means the bits match no code.
		/// </summary>
		private static int DecodeSymbol(InputBitReader reader, HuffmanNode node)
		{
			while (node != null && !node.IsLeaf)
			{
				node = ((reader.ReadBits(1) > 0) ? node.One : node.Zero);
			}
			if (node == null)
			{
				throw new InvalidDataException("Invalid Huffman code in compressed data.");
			}
			return node.Symbol;
		}

		private static int ReadLength(InputBitReader reader, int symbol)
		{
			DeflateTables.GetLengthBase(symbol, out var baseLength, out var extraBits);
			if (extraBits > 0)
			{
				return baseLength + reader.ReadBits(extraBits);
			}
			return baseLength;
		}

		private static int ReadDistance(InputBitReader reader, HuffmanNode tree)
		{
			int symbol = DecodeSymbol(reader, tree);
			int baseDistance = DeflateTables.DistanceBase[symbol];
			int extraBits = DeflateTables.DistanceExtraBits[symbol];
			if (extraBits <= 0)
			{
				return baseDistance;
			}
			int extra = reader.ReadBits(extraBits);
			return baseDistance + extra;
		}

		private void ReadDynamicTables(InputBitReader reader, out HuffmanCodeEntry[] literals, out HuffmanCodeEntry[] distances)
		{
			// The header holds three counts: literal/length codes (5 bits + 257), distance codes
			// (5 bits + 1) and code-length codes (4 bits + 4).
			int literalCount = reader.ReadBits(5) + 257;
			int distanceCount = reader.ReadBits(5) + 1;
			int codeLengthCount = reader.ReadBits(4) + 4;
			int[] order = DeflateTables.CodeLengthOrder;
			int[] codeLengthLengths = new int[19];
			for (int i = 0; i < codeLengthCount; i++)
			{
				// Code-length code lengths arrive in the permuted order given by CodeLengthOrder.
				// Entries that are not sent stay 0.
				codeLengthLengths[order[i]] = reader.ReadBits(3);
			}
			HuffmanNode codeLengthTree = DeflateTables.BuildTree(DeflateTables.CreateEntries(codeLengthLengths));
			// Literal and distance lengths are read as one run, so a repeat code can span the
			// boundary. The array is then split at literalCount.
			int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
			literals = new HuffmanCodeEntry[literalCount];
			for (int i = 0; i < literalCount; i++)
			{
				literals[i].Length = lengths[i];
			}
			DeflateTables.AssignCodes(literals);
			distances = new HuffmanCodeEntry[distanceCount];
			for (int i = 0; i < distanceCount; i++)
			{
				distances[i].Length = lengths[i + literalCount];
			}
			DeflateTables.AssignCodes(distances);
		}

		private static int[] ReadCodeLengths(InputBitReader reader, HuffmanNode tree, int count)
		{
			int[] array = new int[count];
			int i = 0;
			while (i < count)
			{
				int symbol = DecodeSymbol(reader, tree);
				int repeat;
				switch (symbol)
				{
				// Symbols 17 and 18 encode runs of zero lengths. The array already holds zeros, so
				// the index just advances. For example, 17 with extra bits 2 gives repeat 5: i
				// moves 4, then 1 more below.
				case 17:
					repeat = reader.ReadBits(3) + 3;
					i += repeat - 1;
					break;
				case 18:
					repeat = reader.ReadBits(7) + 11;
					i += repeat - 1;
					break;
				case 16:
				{
					repeat = reader.ReadBits(2) + 3;
					// Repeating the previous length needs a previous entry, and the run must fit
					// in count.
					if (i == 0 || i + repeat > count)
					{
						throw new InvalidDataException("Invalid code length repeat in compressed data.");
					}
					for (int j = 0; j < repeat; j++)
					{
						array[i + j] = array[i - 1];
					}
					i += repeat - 1;
					break;
				}
				default:
					if (symbol < 16)
					{
						array[i] = symbol;
					}
					break;
				}
				i++;
			}
			return array;
		}
	}

	private sealed class InputBitReader
	{
		private uint bitBuffer;

		private int bitPosition;

		private int bitCount;

		private Stream stream;

		internal long TotalBitsRead;

		internal InputBitReader(Stream source)
		{
			stream = source;
		}

		/// <summary>
		/// Bits are taken least-significant first. Each new byte is placed above the bits already
		/// buffered. For example, reading 3 bits from an empty buffer loads one byte (bitCount 8)
		/// and returns its low 3 bits, leaving bitPosition at 3.
		/// </summary>
		internal int ReadBits(int count)
		{
			TotalBitsRead += count;
			for (int i = count - (bitCount - bitPosition); i > 0; i -= 8)
			{
				// At the end of the stream ReadByte returns -1, and the checked cast then throws
				// OverflowException.
				bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
				bitCount += 8;
			}
			int result = (int)(bitBuffer >> bitPosition) & ((1 << count) - 1);
			bitPosition += count;
			if (bitCount == bitPosition)
			{
				bitCount = (bitPosition = 0);
				bitBuffer = 0u;
			}
			else if (bitPosition >= 8)
			{
				bitBuffer >>= bitPosition;
				bitCount -= bitPosition;
				bitPosition = 0;
			}
			return result;
		}

		internal void AlignToByte()
		{
			if (bitCount != bitPosition)
			{
				// Skipped bits still count toward TotalBitsRead, so block positions stay measured
				// in input bits.
				TotalBitsRead += bitCount - bitPosition;
			}
			bitCount = (bitPosition = 0);
			bitBuffer = 0u;
		}

		internal void ReadBytes(byte[] buffer, int offset, int count)
		{
			// This is called only after AlignToByte has emptied the bit buffer, so bytes come
			// straight from the stream.
			int read = stream.Read(buffer, offset, count);
			TotalBitsRead += read << 3;
		}
	}

	/// <summary>
	/// Circular buffer of the most recent output. position is where the next byte goes and wraps to
	/// 0 at windowSize.
	/// </summary>
	private sealed class OutputWindow
	{
		private byte[] buffer;

		private int position;

		internal int windowSize;

		internal long totalBytesWritten;

		internal OutputWindow(int size)
		{
			windowSize = size;
			buffer = new byte[size];
		}

		internal void WriteByte(byte value)
		{
			buffer[position++] = value;
			if (position >= windowSize)
			{
				position = 0;
			}
			totalBytesWritten++;
		}

		internal void WriteBytes(byte[] data, int offset, int count)
		{
			totalBytesWritten += count;
			if (count < windowSize)
			{
				if (position + count > windowSize)
				{
					int untilEnd = windowSize - position;
					Array.Copy(data, offset, buffer, position, untilEnd);
					offset += untilEnd;
					int wrapped = position + count - windowSize;
					Array.Copy(data, offset, buffer, 0, wrapped);
					position = wrapped;
				}
				else
				{
					Array.Copy(data, offset, buffer, position, count);
					position += count;
					if (position == windowSize)
					{
						position = 0;
					}
				}
			}
			else
			{
				// Input as large as the window or larger replaces it completely; only its last
				// windowSize bytes are kept.
				position = 0;
				Array.Copy(data, offset + count - windowSize, buffer, 0, windowSize);
			}
		}

		/// <summary>
		/// Returns count bytes starting distance bytes back from position, wrapping past the start
		/// when needed. For example, with windowSize 10, position 2, distance 5 and count 4:
		/// fromEnd is 3, so it copies buffer[7..9] and then buffer[0].
		/// </summary>
		internal byte[] ReadRecent(int distance, int count)
		{
			byte[] array = new byte[count];
			if (position >= distance)
			{
				Array.Copy(buffer, position - distance, array, 0, count);
			}
			else
			{
				int fromEnd = distance - position;
				if (fromEnd < count)
				{
					Array.Copy(buffer, windowSize - fromEnd, array, 0, fromEnd);
					Array.Copy(buffer, 0, array, fromEnd, count - fromEnd);
				}
				else
				{
					Array.Copy(buffer, windowSize - fromEnd, array, 0, count);
				}
			}
			return array;
		}
	}
}
