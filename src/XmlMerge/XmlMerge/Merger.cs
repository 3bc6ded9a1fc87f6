namespace XmlMerge
{
	using System;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Diagnostics;
	using System.Collections;
	using System.Xml;

	class Merger
	{

		#region Main
		[STAThread]
		static void Main(string[] args)
		{
			string sIdeDirectory;
			string sXmlFile;
			ParseArgs(args, out sIdeDirectory, out sXmlFile);
			string sVhDevEnvConfigFile = Path.Combine(sIdeDirectory, "devenv.exe.config");

			// Load the destination .config file
			XmlDocument mergedConfigFile = new XmlDocument();
			// With no resolver, DTDs and external entities referenced by the file are not fetched.
			mergedConfigFile.XmlResolver = null;
			mergedConfigFile.Load(sVhDevEnvConfigFile);

			// If any are missing, add assembly references:
			if (!AssemblyReferencesExist(mergedConfigFile)){
				AddAssemblyReferences(mergedConfigFile, sXmlFile);
				// The in-memory document is already loaded, so the original can be moved to the
				// backup name and Save then writes a fresh file at the original path.
				BackupFile(sVhDevEnvConfigFile);
				mergedConfigFile.Save(sVhDevEnvConfigFile);
				Console.WriteLine("");
				Console.WriteLine("devenv.exe.config successfully updated.");
				Console.WriteLine("");
			} else {
				Console.WriteLine("");
				Console.WriteLine("devenv.exe.config did not need to be updated.");
				Console.WriteLine("");
			}
		}
		#endregion

		protected readonly static string NODENAME_CONFIGURATION = "configuration";
		protected readonly static string NODENAME_RUNTIME = "runtime";
		protected readonly static string NODENAME_ASSEMBLYBINDING = "assemblyBinding";
		protected readonly static string NODENAME_DEPENDENTASSEMBLY = "dependentAssembly";


		#region AssemblyReferencesExist
		/// <summary>
		/// Reports whether the incoming assembly references are already
		/// contained in the file. Always reports that they are missing.
		/// </summary>
		/// <param name="mergedConfigFile">The target to determine if the sXmlFile needs to be merged: src</param>
		/// <returns>bool</returns>
		protected static bool AssemblyReferencesExist(XmlDocument mergedConfigFile)
		{
			return false;
		}
		#endregion

		#region AddAssemblyReferences
		/// <summary>
		/// Imports all child nodes of the source file's assemblyBinding node
		/// into the destination's assemblyBinding node.
		/// </summary>
		/// <param name="mergedConfigFile">The target: dest</param>
		/// <param name="sXmlFile">the file that needs to be merged to the destination: newSrc</param>
		protected static void AddAssemblyReferences(XmlDocument mergedConfigFile, string sXmlFile)
		{
			XmlNode x_TargetNode = EnsureTargetNodeCreated(mergedConfigFile);

			XmlDocument xmlSrcConfigFile = new XmlDocument();
			xmlSrcConfigFile.XmlResolver = null;
			xmlSrcConfigFile.Load(sXmlFile);
			XmlNode x_SourceNode = xmlSrcConfigFile.SelectSingleNode("/configuration/runtime");
			// The source must contain /configuration/runtime/assemblyBinding, because nothing
			// below checks for null.
			XmlNode x_SourceAssemblyBinding = SafeSelectChildNode(x_SourceNode, NODENAME_ASSEMBLYBINDING);

			// Iterate through the childNodes, importing them into the destination file
			XmlNode nextNode = x_SourceAssemblyBinding.FirstChild;
			while (nextNode != null) {
				// Nodes from another document must be imported before appending. The deep copy
				// leaves the source tree intact, so NextSibling still walks it.
				XmlNode importedNode = mergedConfigFile.ImportNode(nextNode, true);
				// Children are appended after any existing ones, with no duplicate check.
				x_TargetNode.AppendChild(importedNode);
				nextNode = nextNode.NextSibling;
			}
		}
		#endregion

		#region EnsureTargetNodeCreated
		/// <summary>
		/// Guarantees that <configuration><runtime><assemblyBinding> exist as XmlNodes
		/// </summary>
		protected static XmlNode EnsureTargetNodeCreated(XmlDocument mergedConfigFile)
		{
			XmlNode x_ConfigurationNode = mergedConfigFile.SelectSingleNode(NODENAME_CONFIGURATION);
			if(x_ConfigurationNode == null){
				x_ConfigurationNode = mergedConfigFile.CreateElement(NODENAME_CONFIGURATION);
				mergedConfigFile.AppendChild(x_ConfigurationNode);
			}

			XmlNode x_RuntimeNode = x_ConfigurationNode.SelectSingleNode(NODENAME_RUNTIME);
			if (x_RuntimeNode == null) {
				x_RuntimeNode = mergedConfigFile.CreateElement(NODENAME_RUNTIME);
				x_ConfigurationNode.AppendChild(x_RuntimeNode);
			}

			XmlNode x_AssemblyBindingNode = SafeSelectChildNode(x_RuntimeNode, NODENAME_ASSEMBLYBINDING);
			if (x_AssemblyBindingNode == null) {
				x_AssemblyBindingNode = mergedConfigFile.CreateElement(NODENAME_ASSEMBLYBINDING);
				x_RuntimeNode.AppendChild(x_AssemblyBindingNode);
			}
			return x_AssemblyBindingNode;
		}
		#endregion

		#region SafeSelectChildNode
		/// <summary>
		/// Returns the first direct child whose Name equals sNodeName exactly (case-sensitive), or
		/// null. Matching on Name still finds assemblyBinding when it declares a default namespace,
		/// which an unprefixed XPath step would not match.
		/// </summary>
		protected static XmlNode SafeSelectChildNode(XmlNode parentNode, string sNodeName)
		{
			XmlNode nextNode = null;
			XmlNode foundNode = null;
			for (int i=0; i<parentNode.ChildNodes.Count; i++) {
				nextNode = parentNode.ChildNodes[i];
				if (nextNode.Name != null  && nextNode.Name.Equals(sNodeName)) {
					foundNode = nextNode;
					break;
				}
			}
			return foundNode;
		}
		#endregion


		#region ParseArgs
		protected static void ParseArgs(string[] args, out string rsIdeDirectory, out string rsXmlFile)
		{
			rsIdeDirectory = string.Empty;
			rsXmlFile = string.Empty;

			ArrayList parsedArgs = new ArrayList();
			string sCommandLine = Environment.CommandLine;

			// Each match is one argument, either quoted or bare, and group 1 holds its text
			// without the quotes. Match 0 is the executable path from the command line.
			MatchCollection mc = Regex.Matches(sCommandLine, @"(?:\"")?((?<=\"")[^\""]*|[^\"" ]*)(?:\"")?(?: )*");
			string sArg = null;
			for (int i=0; i<mc.Count; i++) {
				// Skip the first because they match to the process
				if(i == 0){
					continue;
				}

				sArg = mc[i].Groups[1].Value;

				// The pattern can also match an empty string at the very end of the command line,
				// so an empty final match is dropped.
				if(i == mc.Count - 1 && (sArg == null || sArg.Length == 0)){
					continue;
				}
				parsedArgs.Add(sArg);
			}

			// Arguments past the second are ignored.
			if(parsedArgs.Count >= 2){
				rsIdeDirectory = (string) parsedArgs[0];
				rsXmlFile = (string) parsedArgs[1];
			}


			if(parsedArgs.Count <= 0 || rsIdeDirectory == null || rsIdeDirectory == string.Empty || rsXmlFile == null || rsXmlFile == string.Empty){
				// invalid number of args.
				// Print out the usage message.
				Process currentProcess = Process.GetCurrentProcess();
				Console.WriteLine("");
				Console.WriteLine("Invalid number of arguments.");
				Console.WriteLine("");
				Console.WriteLine(String.Format("Usage: {0} <xml_filename_1> <xml_filename_2> /output <xml_filename_3>", 
					currentProcess.ProcessName));
				Console.WriteLine("");
				// Ending the process here means callers never receive empty paths.
				currentProcess.Kill();
			}
		}
		#endregion


		/// <summary>
		/// Moves the original file to the first unused ".bak" name with a number appended.
		/// </summary>
		/// <param name="sOriginalFile"></param>
		protected static void BackupFile(string sOriginalFile)
		{
			if(!File.Exists(sOriginalFile)){
				throw new FileNotFoundException(sOriginalFile);
			}

			string BAK = sOriginalFile + ".bak";
			string unusedFilename = null;
			// For example, devenv.exe.config.bak0, then .bak1, up to the first name not on disk.
			for (uint i=0; i<uint.MaxValue; i++) {
				unusedFilename = BAK + i.ToString();
				if(!File.Exists(unusedFilename)){
					break;
				}
			}

			// Only reached when every numbered name is taken. File.Move fails if the target
			// exists.
			if(File.Exists(unusedFilename))
				File.Delete(unusedFilename);

			File.Move(sOriginalFile, unusedFilename);
		}
	}
}
