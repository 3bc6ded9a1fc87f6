/*
 * Tests the XmlMerge program end to end by starting its built DLL as a separate dotnet process
 * against files written into a fresh temporary directory. Each test writes a devenv.exe.config and
 * a source file with Write, then runs the program with Run, passing the config's directory and
 * then the source path. It reads the resulting binding names back with BindingNames. xUnit creates
 * a new instance for each test, so each test gets its own directory, which Dispose deletes
 * recursively.
 */
namespace XmlMerge.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Xml;
	using Xunit;

	public class MergerTests : IDisposable
	{
		/// <summary>
		/// CONFIG binds only A and SOURCE binds B and C, so a merge that appends yields A, B, C in
		/// that order.
		/// </summary>
		const string CONFIG = "<configuration><runtime><assemblyBinding xmlns=\"urn:schemas-microsoft-com:asm.v1\">"
			+ "<dependentAssembly><assemblyIdentity name=\"A\" /></dependentAssembly></assemblyBinding></runtime></configuration>";
		const string SOURCE = "<configuration><runtime><assemblyBinding xmlns=\"urn:schemas-microsoft-com:asm.v1\">"
			+ "<dependentAssembly><assemblyIdentity name=\"B\" /></dependentAssembly>"
			+ "<dependentAssembly><assemblyIdentity name=\"C\" /></dependentAssembly></assemblyBinding></runtime></configuration>";

		readonly string sDirectory = Directory.CreateTempSubdirectory("xmlmerge").FullName;

		#region Dispose
		public void Dispose()
		{
			Directory.Delete(sDirectory, true);
		}
		#endregion

		#region Run
		/// <summary>
		/// Starts the built XmlMerge.dll with the given arguments and returns what it printed.
		/// </summary>
		static string Run(params string[] args)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo("dotnet");
			startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "XmlMerge.dll"));
			foreach (string arg in args) {
				startInfo.ArgumentList.Add(arg);
			}
			startInfo.RedirectStandardOutput = true;
			using (Process process = Process.Start(startInfo)) {
				// Reading all output before WaitForExit keeps the child from blocking on a full
				// redirected pipe.
				string sOutput = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return sOutput;
			}
		}
		#endregion

		#region Write
		static string Write(string sFile, string sContent)
		{
			// Parent folders are created first, so callers can pass nested paths such as the "my
			// bindings" folder.
			Directory.CreateDirectory(Path.GetDirectoryName(sFile));
			File.WriteAllText(sFile, sContent);
			return sFile;
		}
		#endregion

		#region BindingNames
		/// <summary>
		/// The assemblyIdentity names under configuration/runtime/assemblyBinding of the config in sIdeDirectory.
		/// </summary>
		static string[] BindingNames(string sIdeDirectory)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(sIdeDirectory, "devenv.exe.config"));
			// Cast<XmlElement> needs every child of assemblyBinding to be an element, and the
			// names come back in document order.
			return doc.DocumentElement["runtime"]["assemblyBinding"].ChildNodes.Cast<XmlElement>()
				.Select(x => x["assemblyIdentity"].GetAttribute("name")).ToArray();
		}
		#endregion

		#region MergeAppendsBindingsAndBacksUpTheConfig
		[Fact]
		public void MergeAppendsBindingsAndBacksUpTheConfig()
		{
			string sIde = Path.Combine(sDirectory, "ide");
			string sConfig = Write(Path.Combine(sIde, "devenv.exe.config"), CONFIG);
			// The folder name has a space; ArgumentList passes the path as a single argument.
			string sSource = Write(Path.Combine(sDirectory, "my bindings", "merge.xml"), SOURCE);

			Assert.Contains("devenv.exe.config successfully updated.", Run(sIde, sSource));
			Assert.Equal(new[] { "A", "B", "C" }, BindingNames(sIde));
			Assert.Equal(CONFIG, File.ReadAllText(sConfig + ".bak0"));

			// A second run must add .bak1 and leave .bak0 holding the first original.
			Run(sIde, sSource);
			Assert.True(File.Exists(sConfig + ".bak1"));
			Assert.Equal(CONFIG, File.ReadAllText(sConfig + ".bak0"));
		}
		#endregion

		#region MergeCreatesMissingRuntime
		[Fact]
		public void MergeCreatesMissingRuntime()
		{
			Write(Path.Combine(sDirectory, "devenv.exe.config"), "<configuration />");
			string sSource = Write(Path.Combine(sDirectory, "merge.xml"), SOURCE);

			Run(sDirectory, sSource);
			Assert.Equal(new[] { "B", "C" }, BindingNames(sDirectory));
		}
		#endregion

		#region InvalidArgumentsPrintUsage
		[Fact]
		public void InvalidArgumentsPrintUsage()
		{
			string sConfig = Write(Path.Combine(sDirectory, "devenv.exe.config"), CONFIG);

			Assert.Contains("Invalid number of arguments.", Run(sDirectory));
			// Two empty-string arguments are also rejected.
			Assert.Contains("Invalid number of arguments.", Run("", ""));
			// A rejected run must leave the config unchanged and write no backup.
			Assert.Equal(CONFIG, File.ReadAllText(sConfig));
			Assert.False(File.Exists(sConfig + ".bak0"));
		}
		#endregion
	}
}
