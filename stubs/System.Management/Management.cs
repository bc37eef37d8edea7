// Stand-in for Windows Management Instrumentation (System.Management), which Mono does not implement.
// Answers the properties the licence library reads from facts of this Linux machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
	public class ManagementBaseObject
	{
		internal readonly Dictionary<String, Object> properties = new Dictionary<String, Object> ();

		/// <summary>
		/// A missing property gives null here, unlike System.Management, which throws a
		/// ManagementException.
		/// </summary>
		public Object this [String propertyName] {
			get {
				Object value;
				return properties.TryGetValue (propertyName, out value) ? value : null;
			}
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		//Path such as win32_logicaldisk.deviceid="C:"
		public ManagementObject (String path)
		{
			// Every drive letter gets the value of /etc/machine-id; Windows gives each named
			// volume's own serial.
			if (path.StartsWith ("win32_logicaldisk", StringComparison.OrdinalIgnoreCase)) {
				properties ["VolumeSerialNumber"] = read ("/etc/machine-id");
			}
		}

		public void Get()
		{
		}

		internal static ManagementObject With(String propertyName, Object value)
		{
			ManagementObject o = new ManagementObject ("");
			o.properties [propertyName] = value;
			return o;
		}

		internal static String read(String file)
		{
			return File.Exists (file) ? File.ReadAllText (file).Trim () : null;
		}
	}

	public class ManagementObjectCollection
	{
		public class ManagementObjectEnumerator : IDisposable
		{
			private readonly IEnumerator<ManagementObject> objects;

			internal ManagementObjectEnumerator (IEnumerator<ManagementObject> objects)
			{
				this.objects = objects;
			}

			public ManagementBaseObject Current {
				get {
					return objects.Current;
				}
			}

			public bool MoveNext()
			{
				return objects.MoveNext ();
			}

			public void Dispose()
			{
			}
		}

		private readonly List<ManagementObject> objects;

		internal ManagementObjectCollection (String className)
		{
			objects = new List<ManagementObject> ();
			switch (className.ToLowerInvariant ()) {
			case "win32_processor":
				//The first processor's fixed facts: its lines after its number, up to its clock speed or its block's end
				String cpu = String.Concat (File.ReadLines ("/proc/cpuinfo").Skip (1).TakeWhile (l => l.Trim () != "" && !l.StartsWith ("cpu MHz")).Select (l => l.Split (':') [1].Trim ()));
				objects.Add (ManagementObject.With ("ProcessorId", cpu));
				break;
			case "win32_networkadapterconfiguration":
				foreach (String dir in Directory.GetDirectories ("/sys/class/net").OrderBy (d => d)) {
					String mac = ManagementObject.read (Path.Combine (dir, "address"));
					if (Path.GetFileName (dir) != "lo" && !String.IsNullOrEmpty (mac)) {
						objects.Add (ManagementObject.With ("MacAddress", mac.ToUpperInvariant ()));
					}
				}
				break;
			case "win32_baseboard":
				String serial = ManagementObject.read ("/sys/class/dmi/id/board_serial") ?? ManagementObject.read ("/etc/machine-id");
				objects.Add (ManagementObject.With ("SerialNumber", serial));
				break;
			}
		}

		public ManagementObjectEnumerator GetEnumerator()
		{
			return new ManagementObjectEnumerator (objects.GetEnumerator ());
		}
	}

	public class ManagementClass
	{
		private readonly String className;

		public ManagementClass (String className)
		{
			this.className = className;
		}

		public ManagementObjectCollection GetInstances()
		{
			return new ManagementObjectCollection (className);
		}
	}

	public class ManagementObjectSearcher
	{
		private readonly String className;

		//Query such as SELECT SerialNumber FROM Win32_BaseBoard
		public ManagementObjectSearcher (String query)
		{
			// Takes only the last word as class name, so selected properties and any WHERE clause
			// have no effect, unlike WQL.
			className = query.Substring (query.LastIndexOf (' ') + 1);
		}

		public ManagementObjectCollection Get()
		{
			return new ManagementObjectCollection (className);
		}
	}
}
