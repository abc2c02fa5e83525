/*
 * Builds small backups in temporary files with Backup and Record, runs Program.Main on them
 * through Run, and checks the exit code, the listing and byte-exact copies.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace IPDEditor
{
	public class ProgramTests
	{
		static string NL = Environment.NewLine;

		/// <summary>
		/// Writes the header and name table, lets the caller append record bytes through the same
		/// writer before closing, and returns the temp path.
		/// </summary>
		static string Backup(string[] names, Action<BinaryWriter> records)
		{
			string path = Path.GetTempFileName();
			using(BinaryWriter w = new BinaryWriter(File.Create(path)))
			{
				// Signature, 0x0A, version, big-endian name count, 0x00.
				w.Write(Encoding.ASCII.GetBytes(IPDHeader.HeadSign));
				w.Write(new byte[] { 0x0A, 2, 0, (byte)names.Length, 0 });
				foreach(string n in names)
				{
					// The little-endian length includes the zero terminator, so "Memos" is written
					// as length 6, then five letters and a 0 byte.
					w.Write((short)(n.Length + 1));
					w.Write(Encoding.ASCII.GetBytes(n));
					w.Write((byte)0);
				}
				records(w);
			}
			return path;
		}

		static void Record(BinaryWriter w, short dbId, short handle, params string[] fields)
		{
			// Counts the bytes after the length field: 1 zero byte, 2 handle, 4 uid, then 2
			// length, 1 type and the text per field; "Alice", "Smith" gives 7 + 8 + 8 = 23.
			int recLen = 7;
			foreach(string f in fields)
			{
				recLen += 3 + f.Length;
			}
			w.Write(dbId);
			w.Write(recLen);
			w.Write((byte)0);
			w.Write(handle);
			w.Write(new byte[] { 0xA0, 0xB1, 0xC2, 0xD3 });
			foreach(string f in fields)
			{
				w.Write((short)f.Length);
				w.Write((byte)1);
				w.Write(Encoding.ASCII.GetBytes(f));
			}
		}

		static string TwoDatabases()
		{
			return Backup(new string[] { "Address Book", "Memos" }, w =>
			{
				Record(w, 0, 1, "Alice", "Smith");
				Record(w, 0, 2, "Bob");
				Record(w, 1, 3, "hi");
			});
		}

		/// <summary>
		/// Standard output and standard error share one writer, so error messages land in output
		/// too.
		/// </summary>
		static int Run(out string output, params string[] args)
		{
			StringWriter sw = new StringWriter();
			Console.SetOut(sw);
			Console.SetError(sw);
			int rc = Program.Main(args);
			output = sw.ToString();
			return rc;
		}

		[Fact]
		public void ListsDatabasesRecordsAndFields()
		{
			string output;
			Assert.Equal(0, Run(out output, TwoDatabases()));
			Assert.StartsWith("Address Book: 2 records" + NL, output);
			Assert.Contains("\t\t1: Smith" + NL, output);
			Assert.EndsWith("Memos: 1 records" + NL + "\trecHandle: 0x0003, uid: 0xA0B1C2D3, 1 fields." + NL + "\t\t1: hi" + NL, output);
		}

		[Fact]
		public void CopiesBackupByteForByte()
		{
			string path = TwoDatabases();
			string output;
			Assert.Equal(0, Run(out output, path, path + ".copy"));
			Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(path + ".copy"));
		}

		[Fact]
		public void RefusesFileWithoutSignature()
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "just some text, long enough to fill a whole header line");
			string output;
			Assert.NotEqual(0, Run(out output, path));
			Assert.Equal("Format Error!" + NL, output);
		}

		[Fact]
		public void ReadsEveryFieldOfRecordMarkedMinusOne()
		{
			string path = Backup(new string[] { "A", "B" }, w =>
			{
				// A record header with database id -1 and length 0 comes before the real records,
				// yet database A must still report one record.
				w.Write((short)-1);
				w.Write(0);
				// Its fields are UTF-16: each ASCII letter is followed by a zero byte.
				Record(w, 0, 1, "w\0i\0d\0e\0", "a\0b\0");
				Record(w, 1, 2, "after");
			});
			string output;
			Assert.Equal(0, Run(out output, path, path + ".copy"));
			Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(path + ".copy"));
			// Ordinal comparison makes any zero characters left over from the UTF-16 text break
			// the match.
			Assert.StartsWith("A: 1 records" + NL + "\trecHandle: 0x0001, uid: 0xA0B1C2D3, 2 fields." + NL + "\t\t1: wide" + NL + "\t\t1: ab" + NL, output, StringComparison.Ordinal);
			Assert.EndsWith("B: 1 records" + NL + "\trecHandle: 0x0002, uid: 0xA0B1C2D3, 1 fields." + NL + "\t\t1: after" + NL, output);
		}
	}
}
