// Stand-in for the maker's controller library (Dcl): exceptions, tracing and the object browser,
// written from the Production Window's calls. The robot controller behind it is VirtualController.
using System;
using System.Diagnostics;

namespace DRAVEVIO.Robotics.Dcl
{
	public class GeneralException : Exception
	{
		public GeneralException(string message, Exception inner = null, int hResult = -1) : base(message, inner)
		{
			HResult = hResult;
		}
	}

	public class InternalException : GeneralException
	{
		public enum ProblemReason { INTERNAL }

		public InternalException(string message, string method, string className, Exception inner, ProblemReason reason)
			: base(className + "." + method + ": " + message, inner) { }
	}

	public static class ExceptionHelp
	{
		public static void GenerateException(object sender, string method, Exception ex)
		{
			throw new GeneralException(sender.GetType().Name + "." + method + ": " + ex.Message, ex);
		}

		public static void ReThrowException(object sender, string method, GeneralException ex)
		{
			throw ex;
		}

		public static void HandleException(object sender, string method, Exception ex)
		{
			Trace.WriteLine(sender.GetType().Name + "." + method + " handled: " + ex);
		}

		public static void TraceHandledSystemExceptions(object sender, string method, Exception ex)
		{
			HandleException(sender, method, ex);
		}
	}

	public static class NetTrace
	{
		public static void Write(string format, params object[] args) => Trace.Write(string.Format(format, args));
	}

	public static class DclConsole
	{
		public static void WriteLine(string format, params object[] args) => Trace.WriteLine(string.Format(format, args));
	}

	public static class DclBase
	{
		public static string ControllerUrl = "/ctrl";
	}

	public class RobObjectInfo
	{
		public RobObjectInfo(string name) { Name = name; }
		public string Name { get; }
	}

	/// <summary>Browses the controller's object tree; it holds the service routines from the controller settings.</summary>
	public class ObjectBrowser : IDisposable
	{
		public void GetChildren(string url, out RobObjectInfo[] children)
		{
			children = url == DclBase.ControllerUrl + "/CONFIG/MMC/MMC_SERV_ROUT_STRUCT"
				? Array.ConvertAll(VirtualController.ServiceRoutines, n => new RobObjectInfo(n)) : null;
		}

		public void Dispose() { }
	}
}
