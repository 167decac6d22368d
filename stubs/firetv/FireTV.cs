// Stand-in for the Fire TV, a device: answers adb over TCP on 127.0.0.1 the way a Fire TV with
// debugging on does, and prints each command it is sent instead of acting on it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace FireTV
{
	/// <summary>
	/// Answers adb on loopback, on port 5600 unless one is given; each opened service is printed,
	/// then closed at once with OKAY and CLSE, where a real adbd runs it and streams its output
	/// first.
	/// </summary>
	class FireTV
	{
		const uint CNXN = 0x4e584e43, OPEN = 0x4e45504f, OKAY = 0x59414b4f, CLSE = 0x45534c43;

		static void Main(string[] args)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 5600);
			listener.Start();
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Task.Run(() => Serve(client));
			}
		}

		static void Serve(TcpClient client)
		{
			using (client)
			{
				BinaryReader r = new BinaryReader(client.GetStream());
				BinaryWriter w = new BinaryWriter(client.GetStream());
				uint iStream = 0;
				try
				{
					while (true)
					{
						uint iCmd = r.ReadUInt32(), iArg0 = r.ReadUInt32();
						r.ReadUInt32();
						int iLength = r.ReadInt32();
						r.ReadUInt64();
						byte[] payload = r.ReadBytes(iLength);
						if (iCmd == CNXN)
						{
							Send(w, CNXN, 0x01000001, 4096, "device::ro.product.name=firetv;\0");
						}
						else if (iCmd == OPEN)
						{
							Console.WriteLine(Encoding.UTF8.GetString(payload).TrimEnd('\0'));
							iStream++;
							Send(w, OKAY, iStream, iArg0, "");
							Send(w, CLSE, iStream, iArg0, "");
						}
					}
				}
				catch (IOException)
				{
				}
			}
		}

		static void Send(BinaryWriter w, uint iCmd, uint iArg0, uint iArg1, string sPayload)
		{
			byte[] payload = Encoding.UTF8.GetBytes(sPayload);
			uint iSum = 0;
			foreach (byte b in payload)
			{
				iSum += b;
			}
			w.Write(iCmd);
			w.Write(iArg0);
			w.Write(iArg1);
			w.Write(payload.Length);
			w.Write(iSum);
			w.Write(iCmd ^ 0xFFFFFFFF);
			w.Write(payload);
			w.Flush();
		}
	}
}
