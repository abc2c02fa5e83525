/*
 * Reads and writes a backup file made of a signature header, a list of database names, and then a
 * run of records, each tagged with the index of its name. IPDItem.Read notes each item's start
 * offset and byte length around the subclass's _Read, while Write only calls _Write. IPDFile
 * drives parsing: the header supplies the name count, the names are read, and records are read
 * until the stream ends and attached to the name at their dbId. On write, the header count is
 * reset from the names and each record's length is recomputed from its fields.
 */
using System;
using System.IO;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Text;
using System.Collections;
using System.Diagnostics;

using Microsoft.Win32;

namespace IPDEditor
{
	/// <summary>
	/// Base class for all IPD file classes.
	/// </summary>
	public class IPDItem
	{
		/// <summary>
		/// Only Read sets offset and length; Write leaves them unchanged.
		/// </summary>
		public long offset;
		public long length;

		/// <summary>
		/// ASCII is the default; IsUnicode is copied from a record to its fields and consulted only
		/// by IPDField.DataAsString.
		/// </summary>
		protected System.Text.Encoding _enc;
		public bool IsUnicode;

		public bool signWriten;

		public IPDItem()
		{
			_enc = new ASCIIEncoding();

			IsUnicode = false;
		}

		public virtual void Read(BinaryReader r)
		{
			offset = r.BaseStream.Position;
			_Read(r);
			length = r.BaseStream.Position - offset;
		}

		protected virtual void _Read(BinaryReader r)
		{
		}

		public virtual void Write(BinaryWriter w)
		{
			_Write(w);
		}

		protected virtual void _Write(BinaryWriter w)
		{
		}

	}

	#region Header and stuff

	internal class IPDHeader : IPDItem
	{
		public byte ver;
		public int ItemCount;

		public static string HeadSign = "Inter@ctive Pager Backup/Restore File";

		protected override void _Read(BinaryReader r)
		{
			byte[] a = r.ReadBytes(IPDHeader.HeadSign.Length);
			string s = _enc.GetString(a);
			if(s != HeadSign)
				throw new Exception("Format Error!");

			// The byte after the signature is discarded on read, and 0x0A is written in its place;
			// the item count is big-endian, so bytes 0x01 0x02 give 258.
			int c = r.ReadByte();
			ver = r.ReadByte();

			ItemCount = (r.ReadByte()<<8) + r.ReadByte();

			// Trailing header byte is discarded; write emits 0 here.
			c = r.ReadByte();
		}

		protected override void _Write(System.IO.BinaryWriter w)
		{
			#region optim
			string s = IPDHeader.HeadSign;
			for(int i=0; i < s.Length; i++)
			{
				// Each char goes through the writer's encoding, giving one byte per ASCII
				// character when that encoding is ASCII-compatible.
				w.Write(s[i]);
			}
			#endregion optim

			byte seperator = 0x0A;
			w.Write(seperator);

			w.Write(ver);

			w.Write((byte)(ItemCount>>8));
			w.Write((byte)(ItemCount&0xFF));

			w.Write((byte)0x00);
		}

	}

	internal class IPDName : IPDItem
	{
		public short nameLen;
		public string name;

		public System.Collections.ArrayList ipdDbs;

		protected override void _Read(BinaryReader r)
		{
			// nameLen counts the text plus one terminating byte, which is skipped after nameLen-1
			// text bytes; write emits the low byte first, matching ReadInt16's little-endian
			// order.
			nameLen = r.ReadInt16();
			byte[] a = r.ReadBytes(nameLen-1);
			name = _enc.GetString(a).Trim();
			r.ReadByte();

			ipdDbs = new ArrayList();
		}

		protected override void _Write(BinaryWriter w)
		{
			w.Write((byte)(nameLen&0xFF));
			w.Write((byte)(nameLen>>8));

			#region optim
			string s = name;
			for(int i=0; i < s.Length; i++)
			{
				w.Write(s[i]);
			}
			#endregion

			w.Write((byte)0);
		}
	}
	#endregion Header and stuff

	internal class IPDDatabase : IPDItem
	{
		public short dbId;
		public int recLen;
		public byte dbver;
		public short recHandle;
		public byte[] uid;

		public ArrayList alFld;

		private byte[] dummy;

		protected override void _Read(BinaryReader r)
		{
			dbId = r.ReadInt16();
			// A dbId of -1 marks an extended record: its four extra bytes are kept in dummy and
			// written back verbatim, and its fields decode as Unicode.
			if(dbId == -1)
			{
				//dummy bytes
				dummy = r.ReadBytes(4);
				dbId = r.ReadInt16();
				IsUnicode = true;
			}

			recLen = r.ReadInt32();
			// end is taken right after recLen, so the bound covers dbver, recHandle, uid and
			// fields.
			long end = r.BaseStream.Position + recLen;
			Trace.Assert(recLen<128000);
			dbver = r.ReadByte();
			recHandle = r.ReadInt16();
			uid = r.ReadBytes(4);

			alFld = new ArrayList();
			// Fields are read until the record ends recLen bytes after recLen, or until the stream ends.
			while(r.BaseStream.CanRead && r.BaseStream.Position<r.BaseStream.Length && r.BaseStream.Position < end)
			{
				IPDField f = new IPDField();
				f.IsUnicode = this.IsUnicode;
				f.Read(r);
				alFld.Add(f);
			}
		}

		protected override void _Write(BinaryWriter w)
		{
			// Each field adds 2 length bytes, 1 type byte and its data; fields of 10 and 4 bytes
			// give 7+13+7=27.
			int recLen = 7;	//Uid 4+1+2
			foreach(IPDField f in alFld)
			{
				recLen += (3 + f.len);
			}

			this.recLen = recLen;

			if(dummy != null)
			{
				w.Write((short)-1);
				w.Write(dummy);
			}
			w.Write(dbId);
			w.Write(recLen);
			w.Write(dbver);

			w.Write(recHandle);

			w.Write(uid);

			foreach(IPDField f in alFld)
			{
				f.Write(w);
			}
		}

		public override string ToString()
		{
			return string.Format("recHandle: 0x{0:X4}, uid: 0x{1:X2}{2:X2}{3:X2}{4:X2}, {5} fields.", recHandle, uid[0], uid[1], uid[2], uid[3], alFld.Count);
		}

	}

	internal class IPDField : IPDItem
	{
		public short len;
		public byte type;
		public byte[] data;

		protected override void _Read(BinaryReader r)
		{
			len = r.ReadInt16();
			this.type = r.ReadByte();
			data = r.ReadBytes(this.len);
		}

		protected override void _Write(BinaryWriter w)
		{
			w.Write(len);
			w.Write(type);
			w.Write(data);
		}

		public string DataAsString()
		{
			switch(this.type)
			{
				case 0x01:
				default:
					// Every type, 0x01 included, decodes as UTF-16 little-endian when IsUnicode is
					// set, and as ASCII otherwise.
					return (IsUnicode ? Encoding.Unicode : _enc).GetString(this.data);
			}
		}
	}

	internal class IPDFile : IPDItem
	{
		public IPDHeader header;
		public ArrayList names;

		protected override void _Read(BinaryReader r)
		{
			header = new IPDHeader();
			header.Read(r);

			names = new ArrayList();
			for(int i=0; i < header.ItemCount; i++)
			{
				IPDName n = new IPDName();
				n.Read(r);
				names.Add(n);
			}

			// A record's dbId is the index of its database's name.
			while(r.BaseStream.Position < r.BaseStream.Length)
			{
				IPDDatabase db = new IPDDatabase();
				// A dbId outside the range of names makes the ArrayList indexer throw.
				db.Read(r);
				((IPDName)names[db.dbId]).ipdDbs.Add(db);
			}
		}

		protected override void _Write(BinaryWriter w)
		{
			// Records are written grouped by name in list order, whatever their order was in the
			// source.
			header.ItemCount = names.Count;
			header.Write(w);

			foreach(IPDName n in names)
			{
				n.Write(w);
			}

			foreach(IPDName n in names)
			{
				foreach(IPDDatabase db in n.ipdDbs)
				{
					db.Write(w);
				}
			}
		}
	}

}
