// Stand-ins for the pendant's application framework (Taf, WinCore.TPAppFwk*, Tps.Taf) and its services
// (Tps.Resources, Tps.Settings, Tps.Rapid). The pendant's settings are pendant.xml beside this library, or
// the file that the environment variable PENDANT_SETTINGS names.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Linq;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Tps.Settings;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Data;

namespace DRAVEVIO.Robotics.WinCore.TPAppFwk.Base
{
	public enum TacContainerType { AREA }

	/// <summary>Names the view that the pendant's start panel launches: its caption key, dll and type.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class TacStartPanelInfoAttribute : Attribute
	{
		public TacStartPanelInfoAttribute(string captionKey, string dll, string type) { Type = type; }
		public string Type { get; }
		public string ImagePath { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class TacAttribute : Attribute
	{
		public TacAttribute(TacContainerType container, string captionKey, string imagePath) { }
	}

	public interface ITacSetup
	{
		bool Install(object tafSite, object initData);
		void Uninstall();
	}

	public interface ITacActivation
	{
		void Activate();
		void Deactivate();
	}
}

namespace DRAVEVIO.Robotics.WinCore.TPAppFwk.Data
{
	public class TacLaunchInfo
	{
		public TacLaunchInfo(string dll, string type, string arguments, bool unused, object initData) { Dll = dll; Type = type; InitData = initData; }
		public string Dll { get; }
		public string Type { get; }
		public object InitData { get; }
	}

	public class TacContainerContext { }
}

namespace DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime
{
	/// <summary>The pendant, as a view's host.</summary>
	public interface ITafSite
	{
		bool LaunchTPAppControl(ref TacLaunchInfo info, out TacContainerContext context);
	}
}

namespace DRAVEVIO.Robotics.Tps.Taf
{
	public enum FpStandardView { RapidEditor }

	public class RapidEditorInitData
	{
		public RapidEditorInitData(string task, string module, int row) { Task = task; Module = module; Row = row; }
		public string Task { get; }
		public string Module { get; }
		public int Row { get; }
	}

	public interface ITpsViewLaunchServices
	{
		bool LaunchView(FpStandardView view, object initData, bool unused, out object viewObject);
	}
}

namespace DRAVEVIO.Robotics.Taf.Base
{
	public class TafReflectionMessage { }

	public delegate void TafReflectorEventHandler(object sender, TafReflectionMessage msg);

	/// <summary>Hands XML_FILE_CHANGED to subscribers, on their own thread, when the pendant's settings file changes.</summary>
	public static class TafReflector
	{
		public static void SubscribeCategory(object subscriber, TafReflectorEventHandler handler, string[] categories)
		{
			if (!categories.Contains("XML_FILE_CHANGED")) return;
			Control control = (Control)subscriber;
			FileSystemWatcher watcher = new FileSystemWatcher(Path.GetDirectoryName(TpsFPSystemSettings.FilePath), Path.GetFileName(TpsFPSystemSettings.FilePath));
			watcher.Changed += (s, e) =>
			{
				if (control.IsDisposed) watcher.Dispose();
				else if (control.IsHandleCreated) control.BeginInvoke(handler, control, new TafReflectionMessage());
			};
			watcher.EnableRaisingEvents = true;
		}
	}
}

namespace DRAVEVIO.Robotics.Tps.Resources
{
	/// <summary>The texts (embedded Texts.txt, KEY=text lines) and images (embedded PNG files) of the calling view's assembly.</summary>
	public class TpsResourceManager
	{
		private readonly Assembly _assembly;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public TpsResourceManager() { _assembly = Assembly.GetCallingAssembly(); }

		public string GetString(string key)
		{
			using (StreamReader reader = new StreamReader(_assembly.GetManifestResourceStream("Texts.txt")))
				for (string line; (line = reader.ReadLine()) != null;)
					if (line.StartsWith(key + "=")) return line.Substring(key.Length + 1);
			return key;
		}

		public Image GetImage(string name)
		{
			using (Stream stream = _assembly.GetManifestResourceStream(name))
				return stream == null ? null : new Bitmap(Image.FromStream(stream));
		}
	}
}

namespace DRAVEVIO.Robotics.Tps.Settings
{
	public class TpsFPSystemSettings
	{
		internal static string FilePath => Path.GetFullPath(Environment.GetEnvironmentVariable("PENDANT_SETTINGS")
			?? Path.Combine(Path.GetDirectoryName(typeof(TpsFPSystemSettings).Assembly.Location), "pendant.xml"));

		public TpsFPSystemSettings(string name) { }

		/// <returns>The attribute of the first such element in the settings file, or an empty string.</returns>
		public string GetProperty(string element, string attribute) =>
			(string)XDocument.Load(FilePath).Descendants(element).FirstOrDefault()?.Attribute(attribute) ?? string.Empty;
	}
}

namespace DRAVEVIO.Robotics.Tps.Rapid
{
	/// <summary>Where programs are loaded from: the controller's HOME folder, and the folder last loaded from, kept in usedpaths.txt beside the pendant's settings.</summary>
	public static class TpsRapidFileManager
	{
		private static string _usedPath = string.Empty;
		private static string UsedPathsFile => Path.Combine(Path.GetDirectoryName(TpsFPSystemSettings.FilePath), "usedpaths.txt");

		public static string HomeDirectoryPath => VirtualController.HomeDirectory;

		public static string ProgramSaveLocation() => File.Exists(UsedPathsFile) ? File.ReadAllText(UsedPathsFile) : string.Empty;

		public static void ProgramSavedAt(string folder) => _usedPath = folder;

		public static void StoreUsedPaths() => File.WriteAllText(UsedPathsFile, _usedPath);
	}
}
