/*
 * Reads the backup named by the first argument, prints each name with its record count, every
 * record and every field with its type, and writes the parsed data to the second argument if one
 * is given.
 */
using System;
using System.IO;

namespace IPDEditor
{
	/// <summary>
	/// Reads a backup, lists its databases, records and fields, and writes a copy if asked.
	/// </summary>
	internal class Program
	{
		public static int Main(string[] args)
		{
			if(args.Length < 1)
			{
				Console.Error.WriteLine("usage: ipdedit BACKUP.ipd [COPY.ipd]");
				return 1;
			}

			IPDFile ipd = new IPDFile();
			// A failed read prints just the exception message and returns 1, like a missing
			// argument, so nothing is listed or written.
			try
			{
				using(BinaryReader r = new BinaryReader(File.OpenRead(args[0])))
				{
					ipd.Read(r);
				}
			}
			catch(Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}

			foreach(IPDName n in ipd.names)
			{
				Console.WriteLine("{0}: {1} records", n.name, n.ipdDbs.Count);
				foreach(IPDDatabase db in n.ipdDbs)
				{
					Console.WriteLine("\t{0}", db);
					foreach(IPDField f in db.alFld)
					{
						Console.WriteLine("\t\t{0}: {1}", f.type, f.DataAsString());
					}
				}
			}

			if(args.Length > 1)
			{
				using(BinaryWriter w = new BinaryWriter(File.Create(args[1])))
				{
					ipd.Write(w);
				}
			}
			return 0;
		}
	}
}
