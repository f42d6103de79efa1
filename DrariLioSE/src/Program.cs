/*
 * Parses a secure-element target and an action from the command line, then runs that one operation
 * on the device: X509 certificate slots, a SAM AV, an ATECC or an ATAES chip. Option flags come
 * through the OnParseArg hook and fill programParameters. AfterParseArgs then sends the positional
 * words to a per-target ParseArgs method, which sets the action, key index, CSR mode and file
 * counts and advances optind. It then collects the input and output file names and checks them.
 * main opens and authenticates the SAM AV when the target needs it, calls the matching Action
 * method, and closes the SAM AV before mapping the result to an exit code. Parsing must finish
 * before main dispatches, because the Action methods read only programParameters, inputFiles,
 * outputFiles and the inherited device, logger and quiet members.
 */
using VeldaNix.LibCs;
using VeldaNix.LibCs.Crypto;
using VeldaNix.DrariLio.Direct;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace DrariLioToolsCLI
{
	class Program : DrariLioToolCLI
	{
		/// <summary>
		/// ImplementsAuthentication is set before main runs, so it is already in place when
		/// StartupCommon is called. main's return value becomes the process exit code.
		/// </summary>
		public static int Main(string[] args)
		{
			Program prg = new Program();

			// This is a DrariLio application flavor: it requests to perform authentication to the Device
			prg.ImplementsAuthentication = true;
			return prg.main(args);
		}

		/// <summary>
		/// Unknown is 0, so it is the default. If no target word matched, main falls through to its
		/// "Unsupported target" branch.
		/// </summary>
		enum Target
		{
			Unknown = 0,
			X509,
			SamAv,
			AtEcc,
			AtAes
		};

		/// <summary>
		/// Unknown is 0, so AfterParseArgs can tell that no sub-parser recognised the action word
		/// and reject the command line.
		/// </summary>
		enum Action
		{
			Unknown = 0,
			Init,
			Blank,
			SetKey,
			Keygen,
			GetPub,
			GetPri,
			GetCsr,
			Sign,
			Verify,
			Hash,
			GetSubject,
			WriteCertificate,
			ReadCertificate
		};

		/// <summary>
		/// Holds everything the parsers derive from the arguments for the Action methods.
		/// wantInputFiles and wantOutputFiles say how many positional file names AfterParseArgs
		/// must take after the action words.
		/// </summary>
		class ProgramParameters
		{
			public Target target;
			/// <summary>
			/// Only matters when target is SamAv: main then skips opening, host-authenticating and
			/// closing the SAM AV. For other targets main never opens the SAM AV anyway.
			/// </summary>
			public bool dontOpenTarget;
			/// <summary>
			/// Set by -k/--keep. main then leaves the SAM AV open after the action instead of
			/// closing it.
			/// </summary>
			public bool dontCloseTarget;
			public Action action;
			public int wantInputFiles;
			public int wantOutputFiles;
			/// <summary>
			/// null means no --raw-in was given. An empty array means the argument was "blank". Any
			/// other value holds the bytes decoded from the hex argument.
			/// </summary>
			public byte[] rawInput;
			public bool rawOutput;
			public bool overwriteOutputFiles;
			public byte csrMode;
			/// <summary>
			/// Starts at 0xFF and keeps that value unless a ParseArgs method assigns it. The Action
			/// methods pass it to the device as it stands.
			/// </summary>
			public byte keyIndex = 0xFF;
			public byte crtIndex = 0xFF;
		}

		private ProgramParameters programParameters = new ProgramParameters();
		/// <summary>
		/// Set by -F/--factory. In this class it only changes what Usage prints. Parsing accepts
		/// init and blank whether it is set or not.
		/// </summary>
		private bool weAreInFactory = false;
		/// <summary>
		/// When set, AfterParseArgs takes no output file names, so outputFiles stays null and the
		/// Action methods print their result to the console.
		/// </summary>
		private bool dumpOutput = false;

		/// <summary>
		/// Both arrays stay null until AfterParseArgs allocates them. Each Action method treats
		/// outputFiles == null as the signal to print instead of writing a file.
		/// </summary>
		private string[] inputFiles = null;
		private string[] outputFiles = null;

		int main(string[] args)
		{
			// StartupCommon fills exitCode through ref, so the early return hands CleanupCommon
			// whatever code startup chose.
			DrariLioToolCLI.ExitCode exitCode = default(DrariLioToolCLI.ExitCode);

			if (!StartupCommon(ref exitCode, args, null))
			{
				return CleanupCommon(exitCode);
			}

			bool success = false;

			// Every SamAv action runs inside one opened, host-authenticated session unless
			// dontOpenTarget was set. When authentication fails the SAM AV is closed before
			// returning, so it is not left open.
			if ((programParameters.target == Target.SamAv) && !programParameters.dontOpenTarget)
			{
				if (!device.SamAv.Open())
				{
					Console.WriteLine("Failed to access the SAM AV");
					return CleanupCommon(ExitCode.CommunicationError);
				}

				logger.trace("SAM AV open OK");

				if (!device.SamAv.HostAuth())
				{
					Console.WriteLine("Failed to get authenticated onto the SAM AV");
					device.SamAv.Close();
					return CleanupCommon(ExitCode.AuthenticationError);
				}

				logger.trace("SAM AV authentication OK");
			}

			// Perform the appropriate action
			switch (programParameters.target)
			{
				case Target.X509:
					logger.debug("Processing target=x509");
					success = X509Action();
					break;

				case Target.SamAv:
					logger.debug("Processing target=samav");
					success = SamAvAction();
					break;

				case Target.AtEcc:
					logger.debug("Processing target=atecc");
					success = AtEccAction();
					break;

				case Target.AtAes:
					logger.debug("Processing target=ataes");
					success = AtAesAction();
					break;

				default:
					Console.WriteLine("Unsupported target Secure Element");
					break;
			}

			// An Action method that printed its data to the console sets quiet. That suppresses
			// "OK", so standard output holds only the data, for example a PEM block.
			if (success && !quiet)
			{
				Console.WriteLine("OK");
			}

			// reset the target if required
			if ((programParameters.target == Target.SamAv) && !programParameters.dontOpenTarget && !programParameters.dontCloseTarget)
			{
				if (!quiet)
				{
					Console.WriteLine("Resetting SAM AV");
				}

				if (!device.SamAv.Close())
				{
					return CleanupCommon(ExitCode.CommunicationError);
				}
			}

			// Every failure inside an Action method becomes GenericError. Communication and
			// authentication errors are only reported from the SAM AV open and close steps above.
			if (success)
			{
				return CleanupCommon(ExitCode.Success);
			}
			else
			{
				return CleanupCommon(ExitCode.GenericError);
			}
		}

		protected override void Banner()
		{
			Console.WriteLine(" _____         _         _____             _____ _____ ");
			Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|   __|   __|");
			Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|__   |   __|");
			Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|_____|_____|");
			Console.WriteLine("      |_|           |___|                              ");
		}

		/// <summary>
		/// The factory-only lines are printed only if weAreInFactory is already true when Usage
		/// runs.
		/// </summary>
		protected override void Usage()
		{
			Console.WriteLine("  " + AppInfo.Name + " [OPTIONS] <ACTION> [PARAMS]");
			Console.WriteLine();

			Console.WriteLine("Manipulates the Secure Elements of a DrariLio device");
			Console.WriteLine();

			ConsoleTitle("ACTIONs and PARAMETERS for X509 certificates:");
			Console.WriteLine();
			Console.WriteLine("  x509 getcrt <0..15> <output file>");
			Console.WriteLine("                          Read the X509 certificate");
			Console.WriteLine("  x509 setcrt <0..15> <input file>");
			Console.WriteLine("                          Write the new X509 certificate");
			Console.WriteLine("  x509 subject <mode> <output file>");
			Console.WriteLine();

			ConsoleTitle("ACTIONs and PARAMETERS for SAM AV:");
			Console.WriteLine();
			Console.WriteLine("  samav hash <input file>");
			Console.WriteLine("                          Compute and show the SHA256 of the input file");
			Console.WriteLine();

			Console.WriteLine("RSA operations:");
			Console.WriteLine("  samav-rsa <0|1> sign <input hash file> <output signature file>");
			Console.WriteLine("                          Compute a signature (only SHA256 hash supported, PKCS#1 V2.1)");
			Console.WriteLine("  samav-rsa <0|1> verify <input hash file> <input signature file>");
			Console.WriteLine("                          Verify a signature (only SHA256 hash supported, PKCS#1 V2.1)");
			Console.WriteLine("  samav-rsa <0|1> genkey  Generate a new RSA key pair");
			Console.WriteLine("  samav-rsa <0|1> setkey <input private key file>");
			Console.WriteLine("                          Write a RSA private key");
			Console.WriteLine("  samav-rsa <0|1> getpub <output public key file>");
			Console.WriteLine("  samav-rsa <0|1> getpub --raw-out");
			Console.WriteLine("                          Read the RSA public key");
			Console.WriteLine();

			ConsoleTitle("ACTIONs and PARAMETERS for ATECC:");
			Console.WriteLine();
			Console.WriteLine("  atecc <0..13> setkey <input private key file>");
			Console.WriteLine("  atecc <0..13> setkey --raw-in <raw private key (32 bytes)>");
			Console.WriteLine("                          Write an ECC P-256 private key");
			Console.WriteLine("  atecc <0..13> genkey    Generate a new ECC P-256 private key");
			Console.WriteLine("  atecc <0..13> getpub <output public key file>");
			Console.WriteLine("  atecc <0..13> getpub --raw-out");
			Console.WriteLine("                         Read the ECC public key");
			Console.WriteLine("  atecc <0..13> ecdh <public key X (32 bytes)>");
			Console.WriteLine("  atecc <0..13> ecdh <public key X & Y (64 bytes)>");
			Console.WriteLine("                          Run the Diffie-Hellman algorithm (return the shared secret)");
			Console.WriteLine("  atecc <0..13> getcsr <output file>");
			Console.WriteLine("                          Create an X509 CSR with the intrinsic subject for the given key");
			Console.WriteLine("  atecc <0..13> getcsr <mode> <output file>");
			Console.WriteLine("                          Create an X509 CSR with the specified intrinsic subject");
			Console.WriteLine("  atecc <0..13> getcsr --subject <subject> <output file>");
			Console.WriteLine("                          Create an X509 CSR with the given subject");
			if (weAreInFactory)
			{
				Console.WriteLine("  atecc <0..13> getcsr-direct <output file>");
				Console.WriteLine("                          Create an X509 CSR with OU=DrariLio Direct,CN=<Serial Number>");
				Console.WriteLine("                          Shall be done with key 10");
				Console.WriteLine("  atecc <0..13> getcsr-messaging <output file>");
				Console.WriteLine("                          Create an X509 CSR with OU=DrariLio Messaging,CN=<Serial Number>");
				Console.WriteLine("                          Shall be done with key 11");
				Console.WriteLine("  atecc <0..13> getcsr-server <output file>");
				Console.WriteLine("                          Create an X509 CSR with OU=DrariLio Servers,CN=<Serial Number>");
				Console.WriteLine("                          Shall be done with key 12");
				Console.WriteLine("  atecc <0..13> getcsr-client <output file>");
				Console.WriteLine("                          Create an X509 CSR with OU=DrariLio Clients,CN=<Serial Number>");
				Console.WriteLine("                          Shall be done with key 13");
			}
			Console.WriteLine("  atecc <0..13> selfcrt <1..7> --subject <subject> <output file>");
			Console.WriteLine("                          Create a self-signed X509 CRT with the given subject");
			Console.WriteLine("  atecc <0..13> selfcrt <1..7> --intrinsic <1|2|3> <output file>");
			Console.WriteLine("                          Create a self-signed X509 CSR with a device-defined subject:");
			Console.WriteLine("                          1 -> CN=<Serial Number>|<Hardware Unique ID>");
			Console.WriteLine("                          2 -> CN=<Serial Number>");
			Console.WriteLine("                          3 -> CN=<Hardware Unique ID>");
			Console.WriteLine();

			ConsoleTitle("ACTIONs and PARAMETERS for ATAES:");
			Console.WriteLine();
			Console.WriteLine("  ataes <0..1> setkey <raw secret key (16 bytes)>");
			Console.WriteLine("                          Write an AES 128 secret key");
			Console.WriteLine();

			if (weAreInFactory)
			{
				ConsoleTitle("MORE ACTIONs and PARAMETERS for VeldaNix Factory only:");
				Console.WriteLine();
				Console.WriteLine("  samav init              Initialize the SAM AV");
				Console.WriteLine("  samav blank             Restore the SAM AV to its blank state");
				Console.WriteLine();
				Console.WriteLine("  atecc init              Initialize the AT ECC");
				Console.WriteLine("  atecc blank             Restore the AT ECC to its blank state");
				Console.WriteLine();
				Console.WriteLine("  ataes init              Initialize the AT AES");
				Console.WriteLine("  ataes blank             Restore the AT AES to its blank state");
				Console.WriteLine();
			}

			ConsoleTitle("OPTIONS:");
			Console.WriteLine("  -s --no-div             Don't diversicate the secret key or passphrase (default is yes)");
			Console.WriteLine("  -y --force              Allow to overwrite an existing output file (default is no)");
			Console.WriteLine("  -d --dump               Dump output to console (instead of writing to output file)");
			Console.WriteLine();
		}

		/// <summary>
		/// Every raw variant maps to 'r', and OnParseArg tells them apart by its argument. raw-out
		/// and raw-output take none, so arg is null and they select raw output. raw-in and
		/// raw-input require a value, which becomes rawInput.
		/// </summary>
		protected override void OverrideArgsOptions(ref List<LongOpt> options)
		{
			options.Add(new LongOpt("raw", Argument.Optional, null, 'r'));
			options.Add(new LongOpt("raw-in", Argument.Required, null, 'r'));
			options.Add(new LongOpt("raw-input", Argument.Required, null, 'r'));
			options.Add(new LongOpt("raw-out", Argument.No, null, 'r'));
			options.Add(new LongOpt("raw-output", Argument.No, null, 'r'));
			options.Add(new LongOpt("no-div", Argument.No, null, 's'));
			options.Add(new LongOpt("keep", Argument.No, null, 'k'));
			options.Add(new LongOpt("force", Argument.No, null, 'y'));
			options.Add(new LongOpt("dump", Argument.No, null, 'd'));
			options.Add(new LongOpt("factory", Argument.No, null, 'F'));
		}

		protected override void OverrideArgsString(ref string optstring)
		{
			// In getopt syntax "r::" gives -r an optional argument, while s, k, y, d and F are
			// plain flags. The string is appended to what the base class already built.
			optstring += "r::skydF";
		}

		/// <summary>
		/// Returning false for an option character this class does not handle signals a parse
		/// failure to the caller.
		/// </summary>
		protected override bool OnParseArg(int c, string arg)
		{
			switch (c)
			{
				case 'r':
					// A null argument means the option came without a value (--raw-out,
					// --raw-output or a bare -r), so it selects raw console output.
					if (arg == null)
					{
						programParameters.rawOutput = true;
					}
					else
					{
						// The comparison ignores case, so "BLANK" also works. The empty array
						// tells AtEccAction to use its built-in key instead of decoded bytes.
						if (arg.ToLower() == "blank")
						{
							programParameters.rawInput = new byte[0];
						}
						else
						{
							if (!BinConvert.TryHexToBytes(arg, out programParameters.rawInput))
							{
								Console.WriteLine("The argument to --raw-in (or -r) shall be a valid hex buffer");
								return false;
							}
						}
					}
					break;

				// -s/--no-div is accepted so it is not rejected as unknown, but this class takes
				// no action on it.
				case 's':
					break;

				case 'k':
					programParameters.dontCloseTarget = true;
					break;

				case 'y':
					programParameters.overwriteOutputFiles = true;
					break;

				case 'd':
					dumpOutput = true;
					break;

				case 'F':
					weAreInFactory = true;
					break;

				default:
					return false;
			}

			return true;
		}

		/// <summary>
		/// Needs at least one word at optind. It recognises init and blank but does not advance
		/// optind, and leaves any other word for the caller with action still Unknown. For example,
		/// "atecc init" sets Init while optind stays on "init"; because Init wants no files,
		/// AfterParseArgs needs nothing more.
		/// </summary>
		private bool ParseArgsCommon(string[] args, ref int optind, ProgramParameters parameters)
		{
			if (optind >= args.Length)
			{
				Console.WriteLine("Not enough arguments");
				return false;
			}

			switch (args[optind])
			{
				case "init":
					parameters.action = Action.Init;
					break;

				case "blank":
					parameters.action = Action.Blank;
					break;

				default:
					break;
			}

			return true;
		}

		/// <summary>
		/// Worked example for "atecc 3 getpub out.pem". The target word moves optind to 1,
		/// ParseArgsAtEcc sets keyIndex = 3, GetPub and wantOutputFiles = 1, and moves optind to 3.
		/// The output loop below then takes args[3] = "out.pem".
		/// </summary>
		protected override bool AfterParseArgs(string[] args, int optind)
		{
			// in flagList mode, AfterParseArgs is called with no argument
			if (flagList)
			{
				return true;
			}

			if (optind >= args.Length)
			{
				Console.WriteLine("Not enough arguments");
				return false;
			}

			// optind must be checked first, since it is used here as an index into args.
			logger.debug("Parsing target={0}", args[optind]);

			switch (args[optind])
			{
				case "pki":
				case "x509":
					programParameters.target = Target.X509;
					optind++;
					if (!ParseArgsX509(args, ref optind, programParameters))
					{
						return false;
					}
					break;

				case "rsa":
				case "samav-rsa":
					programParameters.target = Target.SamAv;
					optind++;
					if (!ParseArgsSamAvRsa(args, ref optind, programParameters))
					{
						return false;
					}
					break;

				case "sam":
				case "av":
				case "samav":
					programParameters.target = Target.SamAv;
					optind++;
					if (!ParseArgsSamAv(args, ref optind, programParameters))
					{
						return false;
					}
					break;

				case "ecc":
				case "atecc":
					programParameters.target = Target.AtEcc;
					optind++;
					if (!ParseArgsAtEcc(args, ref optind, programParameters))
					{
						return false;
					}
					break;

				case "aes":
				case "ataes":
					programParameters.target = Target.AtAes;
					optind++;
					if (!ParseArgsAtAes(args, ref optind, programParameters))
					{
						return false;
					}
					break;

				// An unknown target word leaves action Unknown, so the check that follows rejects
				// the command line with "Unknown action".
				default:
					logger.debug("Unknown target");
					break;
			}

			if (programParameters.action == Action.Unknown)
			{
				Console.WriteLine("Unknown action");
				return false;
			}

			// Each wanted file consumes exactly one argument in order, input files before output
			// files. An argument beginning with "-" still uses up its slot but leaves that entry
			// null.
			if (programParameters.wantInputFiles > 0)
			{
				inputFiles = new string[programParameters.wantInputFiles];
				for (int i = 0; i < programParameters.wantInputFiles; i++)
				{
					if (optind >= args.Length)
					{
						Console.WriteLine("Missing input file name");
						return false;
					}
					if (!args[optind].StartsWith("-"))
					{
						inputFiles[i] = args[optind];
					}
					optind++;
				}
			}
			// With --dump no output names are read, which also skips the overwrite check further
			// down.
			if ((programParameters.wantOutputFiles > 0) && !dumpOutput)
			{
				outputFiles = new string[programParameters.wantOutputFiles];
				for (int i = 0; i < programParameters.wantOutputFiles; i++)
				{
					if (optind >= args.Length)
					{
						Console.WriteLine("Missing output file name");
						return false;
					}
					if (!args[optind].StartsWith("-"))
					{
						outputFiles[i] = args[optind];
					}
					optind++;
				}
			}

			if (inputFiles != null)
			{
				foreach (string f in inputFiles)
				{
					// Every input file must exist before any device call is made, so a typo fails
					// before the device is touched.
					if (!File.Exists(f))
					{
						Console.WriteLine("File {0} does not exists (or is not readable)", f);
						return false;
					}
				}
			}
			if (outputFiles != null)
			{
				foreach (string f in outputFiles)
				{
					// An existing output file is refused unless -y/--force set
					// overwriteOutputFiles.
					if (File.Exists(f))
					{
						if (!programParameters.overwriteOutputFiles)
						{
							Console.WriteLine("File {0} already exists", f);
							Console.WriteLine("Use flag --force if you want to overwrite it.");
							return false;
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Expects "&lt;index&gt; &lt;action&gt;" after the target word unless ParseArgsCommon
		/// already matched init or blank. For example, "ataes 0 setkey" gives keyIndex 0 and
		/// SetKey, and optind moves two words forward.
		/// </summary>
		private bool ParseArgsAtAes(string[] args, ref int optind, ProgramParameters parameters)
		{
			if (!ParseArgsCommon(args, ref optind, parameters))
			{
				return false;
			}

			if (parameters.action == Action.Unknown)
			{
				logger.debug("Parsing AtAes action={0}", args[optind]);

				// Both the index word and the action word must be present, because args[optind +
				// 1] is read below.
				if ((optind + 1) >= args.Length)
				{
					Console.WriteLine("Not enough arguments for AtAes operations");
					return false;
				}

				logger.debug("Parsing key index={0}", args[optind]);
				if (!byte.TryParse(args[optind], out parameters.keyIndex))
				{
					Console.WriteLine("A valid key index must be specified");
					return false;
				}

				string opt = args[optind + 1];
				// Only set and setkey are recognised. Any other word leaves action Unknown, and
				// AfterParseArgs reports it.
				switch (opt)
				{
					case "set":
					case "setkey":
						parameters.action = Action.SetKey;
						break;
				}

				optind += 2;
			}

			return true;
		}

		/// <summary>
		/// Sends Init and Blank to AtCrypto with the AES chip selector. Any other action prints the
		/// unsupported message and returns false.
		/// </summary>
		private bool AtAesAction()
		{
			bool success = false;

			switch (programParameters.action)
			{
				case Action.Init:
					success = device.AtCrypto.Init(DirectDevice.AtCryptoI.Chip.AES);
					break;

				case Action.Blank:
					success = device.AtCrypto.Blank(DirectDevice.AtCryptoI.Chip.AES);
					break;

				default:
					Console.WriteLine("Unsupported action for AtAes");
					break;
			}

			return success;
		}

		/// <summary>
		/// Same "&lt;index&gt; &lt;action&gt;" layout as ParseArgsAtEcc's siblings. Each case sets
		/// how many files AfterParseArgs must collect, and optind always moves past the index and
		/// the action word.
		/// </summary>
		private bool ParseArgsAtEcc(string[] args, ref int optind, ProgramParameters parameters)
		{
			if (!ParseArgsCommon(args, ref optind, parameters))
			{
				return false;
			}

			if (parameters.action == Action.Unknown)
			{
				logger.debug("Parsing AtEcc action={0}", args[optind]);

				if ((optind + 1) >= args.Length)
				{
					Console.WriteLine("Not enough arguments for AtEcc operations");
					return false;
				}

				logger.debug("Parsing key index={0}", args[optind]);
				if (!byte.TryParse(args[optind], out parameters.keyIndex))
				{
					Console.WriteLine("A valid key index must be specified");
					return false;
				}

				string opt = args[optind + 1];

				switch (opt)
				{
					case "getcsr":
						// A mode word must follow the action word, so index, action and mode must
						// all fit in args. Worked example for "atecc 10 getcsr 1 out.csr": optind
						// is 1, csrMode is read from args[3], optind becomes 2 here and then 4,
						// and args[4] is the output file.
						if ((optind + 3) > args.Length)
						{
							Console.WriteLine("Not enough arguments for AtEcc CSR operations");
							return false;
						}
						logger.debug("Parsing CSR mode={0}", args[optind + 2]);
						if (!byte.TryParse(args[optind + 2], out parameters.csrMode))
						{
							Console.WriteLine("A valid CSR mode must be specified");
							return false;
						}
						parameters.action = Action.GetCsr;
						// For an AtEcc target this flag has no effect in main, which only opens
						// the SAM AV for SamAv targets.
						parameters.dontOpenTarget = true;
						parameters.wantOutputFiles = 1;
						optind = optind + 1;
						break;

					// These named CSR forms take no mode word. Each one fixes csrMode to its own
					// constant and wants one output file.
					case "getcsr-direct":
						parameters.action = Action.GetCsr;
						parameters.dontOpenTarget = true;
						parameters.csrMode = 0x11;
						parameters.wantOutputFiles = 1;
						break;

					case "getcsr-messaging":
						parameters.action = Action.GetCsr;
						parameters.dontOpenTarget = true;
						parameters.csrMode = 0x21;
						parameters.wantOutputFiles = 1;
						break;

					case "getcsr-server":
						parameters.action = Action.GetCsr;
						parameters.dontOpenTarget = true;
						parameters.csrMode = 0x41;
						parameters.wantOutputFiles = 1;
						break;

					case "getcsr-client":
						parameters.action = Action.GetCsr;
						parameters.dontOpenTarget = true;
						parameters.csrMode = 0x51;
						parameters.wantOutputFiles = 1;
						break;

					case "genkey":
						parameters.action = Action.Keygen;
						break;

					case "getpub":
						parameters.action = Action.GetPub;
						// With --raw-out the key is printed as X and Y, so no output file name is
						// expected.
						if (!parameters.rawOutput)
							parameters.wantOutputFiles = 1;
						break;

					case "setkey":
						parameters.action = Action.SetKey;
						// With --raw-in the key bytes come from the option itself, so no input
						// file name is expected.
						if (parameters.rawInput == null)
							parameters.wantInputFiles = 1;
						break;

					case "getpri":
						parameters.action = Action.GetPri;
						parameters.wantOutputFiles = 1;
						break;

					case "sign":
						parameters.action = Action.Sign;
						parameters.wantInputFiles = 1;
						parameters.wantOutputFiles = 1;
						break;

					case "verify":
						parameters.action = Action.Verify;
						parameters.wantInputFiles = 2;
						break;
				}

				optind += 2;
			}

			return true;
		}

		/// <summary>
		/// Runs the parsed ATECC action through device.AtCrypto with keyIndex as the slot. success
		/// stays false unless the device call and any file write both succeed.
		/// </summary>
		private bool AtEccAction()
		{
			bool success = false;

			switch (programParameters.action)
			{
				case Action.Init:
					success = device.AtCrypto.Init(DirectDevice.AtCryptoI.Chip.ECC);
					break;

				case Action.Blank:
					success = device.AtCrypto.Blank(DirectDevice.AtCryptoI.Chip.ECC);
					break;

				case Action.SetKey:
					byte[] rawkey;
					// Raw input takes priority over a file. The empty array produced by "--raw-in
					// blank" is replaced by the fixed hex constant.
					if (programParameters.rawInput != null)
					{
						rawkey = programParameters.rawInput;
						if (rawkey.Length == 0)
						{
							rawkey = BinConvert.HexToBytes("<BLANK_PRIVATE_KEY_HEX>");
						}
					}
					else
					{
						// Reads the private key from the PEM file, using the curve name P-256.
						rawkey = ECC.GetPrivateKeyFromPemFile(inputFiles[0], "P-256");
					}

					// A key of the wrong length from either source is refused before any device
					// call, and success stays false.
					if (rawkey.Length != 32)
					{
						Console.WriteLine("The private key shall be a 256-bit (e.g. 32-byte) value");
					}
					else
					{
						if (!device.AtCrypto.SetEccPrivateKey(programParameters.keyIndex, rawkey, true))
						{
							Console.WriteLine("Failed to write ECC private key at index {0}", programParameters.keyIndex);
						}
						else
						{
							success = true;
						}
					}
					break;

				case Action.Keygen:
					if (!device.AtCrypto.GenerateEccPrivateKey(programParameters.keyIndex))
					{
						Console.WriteLine("Failed to generate ECC private key at index {0}", programParameters.keyIndex);
					}
					else
					{
						success = true;
					}
					break;

				case Action.GetPub:
					byte[] raw;
					logger.trace("Reading ECC public key {0}", programParameters.keyIndex);
					// The slicing below reads raw as 64 bytes: X in bytes 0 to 31 and Y in bytes
					// 32 to 63.
					if (!device.AtCrypto.GetEccPublicKey(programParameters.keyIndex, out raw))
					{
						Console.WriteLine("Failed to read the ECC public key from the device");
					}
					else
					{
						success = true;

						if (programParameters.rawOutput)
						{
							Console.WriteLine("X={0}", BinConvert.ToHex(raw, 0, 32));
							Console.WriteLine("Y={0}", BinConvert.ToHex(raw, 32, 32));
						}
						else
						{
							// Prefixing 0x04 gives the 65-byte uncompressed point encoding (0x04,
							// X, Y) that PublicKeyPem is given here.
							raw = BinUtils.Concat((byte)0x04, raw);
							logger.debug("pub: {0}", BinConvert.ToHex(raw));
							String pem = ECC.PublicKeyPem("P-256", raw, false);
							// An empty PEM string is treated as a failure, even though the device
							// read succeeded.
							if (String.IsNullOrEmpty(pem))
							{
								success = false;
							}
							else
							{
								// outputFiles is null when --dump was used. The PEM goes to the
								// console, and quiet keeps main from adding "OK" after it.
								if (outputFiles == null)
								{
									Console.WriteLine(pem);
									quiet = true;
								}
								else
								{
									try
									{
										WriteTextFile(outputFiles[0], pem);
									}
									catch (Exception e)
									{
										Console.WriteLine("Failed to write the public key into file {0}", outputFiles[0]);
										Console.WriteLine("Error message: {0}", e.Message);
										success = false;
									}
								}
							}
						}
					}
					break;

				case Action.GetCsr:
					byte[] per;
					// The device returns the CSR as binary, which PEM.Create wraps under a
					// CERTIFICATE REQUEST header.
					if (!device.AtCrypto.GetX509Csr(programParameters.keyIndex, programParameters.csrMode, out per))
					{
						Console.WriteLine("Failed to get the certificate request from the device");
					}
					else
					{
						success = true;

						logger.debug("Got CSR, PER size={0}", per.Length);
						String pem = PEM.Create("CERTIFICATE REQUEST", per);
						if (outputFiles == null)
						{
							Console.WriteLine(pem);
							quiet = true;
						}
						else
						{
							try
							{
								WriteTextFile(outputFiles[0], pem);
							}
							catch (Exception e)
							{
								Console.WriteLine("Failed to write the certificate request into file {0}", outputFiles[0]);
								Console.WriteLine("Error message: {0}", e.Message);
								success = false;
							}
						}
					}
					break;

				default:
					Console.WriteLine("Unsupported action for AtEcc");
					break;
			}

			return success;
		}

		/// <summary>
		/// Expects "&lt;action&gt; &lt;number&gt;". The number is the CSR mode for subject, or the
		/// certificate index for getcrt and setcrt. Unlike the other targets, init and blank are
		/// not accepted here.
		/// </summary>
		private bool ParseArgsX509(string[] args, ref int optind, ProgramParameters parameters)
		{
			// Both the action word and its numeric parameter must be present, because args[optind
			// + 1] is read below.
			if ((optind + 2) > args.Length)
			{
				Console.WriteLine("Not enough arguments for X509 operations");
				return false;
			}

			logger.debug("Parsing X509 action={0}", args[optind]);

			switch (args[optind])
			{
				case "subject":
					parameters.action = Action.GetSubject;
					parameters.dontOpenTarget = true;
					parameters.wantOutputFiles = 1;
					break;

				case "getcrt":
					parameters.action = Action.ReadCertificate;
					parameters.wantOutputFiles = 1;
					parameters.dontOpenTarget = true;
					break;

				case "setcrt":
					parameters.action = Action.WriteCertificate;
					parameters.wantInputFiles = 1;
					parameters.dontOpenTarget = true;
					break;

				default:
					Console.WriteLine("Unknown action");
					return false;
			}

			if (parameters.action == Action.GetSubject)
			{
				logger.debug("Parsing CSR mode={0}", args[optind + 1]);
				if (!byte.TryParse(args[optind + 1], out parameters.csrMode))
				{
					Console.WriteLine("A valid CSR mode must be specified");
					return false;
				}
			}
			else if ((parameters.action == Action.ReadCertificate) || (parameters.action == Action.WriteCertificate))
			{
				logger.debug("Parsing certificate index={0}", args[optind + 1]);
				if (!byte.TryParse(args[optind + 1], out parameters.crtIndex))
				{
					Console.WriteLine("A valid certificate index must be specified");
					return false;
				}
			}

			// Moves past the action and its number, so the next argument is the file
			// AfterParseArgs collects.
			optind = optind + 2;

			return true;
		}

		/// <summary>
		/// Runs certificate-slot actions through device.Control. crtIndex or csrMode comes from
		/// ParseArgsX509.
		/// </summary>
		private bool X509Action()
		{
			bool success = false;

			switch (programParameters.action)
			{
				case Action.GetSubject:
					byte[] subject;
					if (!device.Control.GetPkiSubject(programParameters.csrMode, out subject))
					{
						Console.WriteLine("Failed to get subject");
					}
					else
					{

						// Without an output file the subject is decoded as UTF-8 and printed. In
						// quiet mode it is printed unchanged. Otherwise it is spaced for reading:
						// "CN=A,OU=B" becomes "CN=A, OU=B" after the first Replace, then
						// "subject=CN = A, OU = B" after the second.
						if (outputFiles == null)
						{
							string s = StrUtils.ToStr_UTF8(subject);
							if (quiet)
							{
								Console.WriteLine(s);
							}
							else
							{
								s = s.Replace(",", ", ");
								s = s.Replace("=", " = ");
								Console.WriteLine("subject=" + s);
							}
						}
						else
						{
							WriteRawFile(outputFiles[0], subject);
						}
						success = true;
					}
					break;

				case Action.WriteCertificate:
					// ReadPem yields null when the file has no CERTIFICATE block, and that case is
					// reported without contacting the device.
					byte[] per = ReadPem(inputFiles[0], "CERTIFICATE");

					if (per == null)
					{
						Console.WriteLine("No certificate in file {0}", inputFiles[0]);
					}
					else
					{
						if (!device.Control.WritePkiCertificate(programParameters.crtIndex, per))
						{
							Console.WriteLine("Failed to write the certificate");
						}
						else
						{
							success = true;
						}
					}
					break;

				case Action.ReadCertificate:
					byte[] raw;
					if (!device.Control.ReadPkiCertificate(programParameters.crtIndex, out raw))
					{
						Console.WriteLine("Failed to read the certificate from the device");
					}
					else
					{
						// A successful read that returns no bytes means the slot is empty. This
						// counts as failure.
						if ((raw == null) || (raw.Length == 0))
						{
							Console.WriteLine("The device does not have a certificate at index {0}", programParameters.crtIndex);
						}
						else
						{
							success = true;

							logger.debug("Got CRT, PER size={0}", raw.Length);
							String pem = PEM.Create("CERTIFICATE", raw);
							if (outputFiles == null)
							{
								Console.WriteLine(pem);
								quiet = true;
							}
							else
							{
								try
								{
									WriteTextFile(outputFiles[0], pem);
								}
								catch (Exception e)
								{
									Console.WriteLine("Failed to write the certificate into file {0}", outputFiles[0]);
									Console.WriteLine("Error message: {0}", e.Message);
									success = false;
								}
							}
						}
					}
					break;

				default:
					Console.WriteLine("Unsupported action for PKI");
					break;
			}

			return success;
		}

		private bool ParseArgsSamAv(string[] args, ref int optind, ProgramParameters parameters)
		{
			if (!ParseArgsCommon(args, ref optind, parameters))
			{
				return false;
			}

			if (parameters.action == Action.Unknown)
			{
				logger.debug("Parsing SamAv sub-target={0}", args[optind]);

				// At least one word must follow the sub-target, either the hash file or the RSA
				// key index.
				if ((optind + 1) >= args.Length)
				{
					Console.WriteLine("Not enough arguments for SamAv operations");
					return false;
				}

				switch (args[optind])
				{
					case "hash":
						parameters.action = Action.Hash;
						parameters.wantInputFiles = 1;
						optind += 1;
						break;

					case "rsa":
						optind += 1;
						if (!ParseArgsSamAvRsa(args, ref optind, parameters))
						{
							return false;
						}
						break;
				}
			}

			return true;
		}

		/// <summary>
		/// Reads the key index at optind and the action word at optind + 1. Worked example for
		/// "samav-rsa 1 sign h.bin s.bin": optind is 1, keyIndex = 1, Sign wants one input and one
		/// output file, and optind becomes 3, so the files are args[3] and args[4].
		/// </summary>
		private bool ParseArgsSamAvRsa(string[] args, ref int optind, ProgramParameters parameters)
		{
			if ((optind + 2) > args.Length)
			{
				Console.WriteLine("Not enough arguments for SamAv RSA operations");
				return false;
			}

			logger.debug("Parsing SamAv RSA action={0}", args[optind]);

			logger.debug("Parsing key index={0}", args[optind]);
			if (!byte.TryParse(args[optind], out parameters.keyIndex))
			{
				Console.WriteLine("A valid key index must be specified");
				return false;
			}

			switch (args[optind + 1])
			{
				case "getcsr":
					// A CSR mode word must follow the action word, and the extra optind step here
					// makes the final advance skip past it.
					if ((optind + 3) > args.Length)
					{
						Console.WriteLine("Not enough arguments for SamAv CSR operations");
						return false;
					}
					logger.debug("Parsing CSR mode={0}", args[optind + 2]);
					if (!byte.TryParse(args[optind + 2], out parameters.csrMode))
					{
						Console.WriteLine("A valid CSR mode must be specified");
						return false;
					}
					parameters.action = Action.GetCsr;
					parameters.dontOpenTarget = true;
					parameters.wantOutputFiles = 1;
					optind = optind + 1;
					break;

				case "keygen":
				case "genkey":
				case "genrsa":
					parameters.action = Action.Keygen;
					break;

				case "setkey":
					parameters.action = Action.SetKey;
					parameters.wantInputFiles = 1;
					break;

				case "getpub":
					parameters.action = Action.GetPub;
					parameters.wantOutputFiles = 1;
					break;

				case "getpri":
					parameters.action = Action.GetPri;
					parameters.wantOutputFiles = 1;
					break;

				case "sign":
					parameters.action = Action.Sign;
					parameters.wantInputFiles = 1;
					parameters.wantOutputFiles = 1;
					break;

				case "verify":
					parameters.action = Action.Verify;
					parameters.wantInputFiles = 2;
					break;

				default:
					Console.WriteLine("Unknown action");
					return false;
			}

			// Moves past the key index and the action word, so file names start at the new optind.
			optind = optind + 2;

			return true;
		}

		/// <summary>
		/// Most cases expect main to have already opened and host-authenticated the SAM AV. Init
		/// and Blank call Open themselves.
		/// </summary>
		private bool SamAvAction()
		{
			bool success = false;

			switch (programParameters.action)
			{
				// Init opens the SAM AV and formats it to AV2 mode without a host authentication
				// step.
				case Action.Init:
					if (!device.SamAv.Open())
					{
						Console.WriteLine("Failed to access the SAM AV");
					}
					else if (!device.SamAv.FormatAv2())
					{
						Console.WriteLine("Failed to set the SAM in AV2 mode");
					}
					else
					{
						success = true;
					}
					break;

				// Blank must host-authenticate before RestoreFactoryDefaults. Each step runs only
				// if the one before it succeeded.
				case Action.Blank:
					if (!device.SamAv.Open())
					{
						Console.WriteLine("Failed to access the SAM AV");
					}
					else if (!device.SamAv.HostAuth())
					{
						Console.WriteLine("Failed to get authenticated onto the SAM AV");
					}
					else if (!device.SamAv.RestoreFactoryDefaults())
					{
						Console.WriteLine("Failed to blank the SAM AV");
					}
					else
					{
						success = true;
					}
					break;

				case Action.Hash:
					byte[] input = ReadRawFile(inputFiles[0]);
					byte[] hash;
					if (!device.SamAv.PkiGenerateHash(0x03, input, out hash))
					{
						Console.WriteLine("Failed to calculate hash");
					}
					else
					{
						Console.WriteLine(String.Format("{0}({1})= {2}", "SHA256", inputFiles[0], BinConvert.tohex(hash)));
						success = true;
					}
					break;

				case Action.Sign:
					// The input file must already hold the hash, not the message; the device signs
					// those bytes as given.
					byte[] hash2 = ReadRawFile(inputFiles[0]);
					byte[] signature;
					if (!device.SamAv.PkiGenerateSignature(programParameters.keyIndex, 0x03, hash2, out signature))
					{
						Console.WriteLine("Failed to perform RSA signature");
					}
					else
					{
						// success is set before the file write; a failed write clears it.
						success = true;

						// Without an output file the signature is printed as hex, and quiet
						// suppresses main's "OK".
						if (outputFiles == null)
						{
							Console.WriteLine(BinConvert.ToHex(signature));
							quiet = true;
						}
						else
						{
							try
							{
								WriteRawFile(outputFiles[0], signature);
							}
							catch (Exception e)
							{
								Console.WriteLine("Failed to write the signature into file {0}", outputFiles[0]);
								Console.WriteLine("Error message: {0}", e.Message);
								success = false;
							}
						}
					}
					break;

				case Action.Verify:
					// The first input file is the hash and the second is the signature, in the
					// order AfterParseArgs collected them.
					byte[] hash3 = ReadRawFile(inputFiles[0]);
					byte[] signature2 = ReadRawFile(inputFiles[1]);
					if (!device.SamAv.PkiVerifySignature(programParameters.keyIndex, 0x03, hash3, signature2))
					{
						Console.WriteLine("Failed to verify RSA signature");
					}
					else
					{
						success = true;
						Console.WriteLine("Verification OK");
					}
					break;

				case Action.Keygen:
					Console.WriteLine("Generating RSA key, please wait (this may take a while)...");
					if (!device.SamAv.PkiGenRsa(programParameters.keyIndex))
					{
						Console.WriteLine("RSA key generation failed");
					}
					else
					{
						success = true;
					}
					break;

				case Action.GetPub:
					byte[] pub;
					// The returned key bytes are wrapped under a PUBLIC KEY PEM header, then
					// printed or written the same way as the other PEM outputs.
					if (!device.SamAv.PkiGetPublicKey(programParameters.keyIndex, out pub))
					{
						Console.WriteLine("Failed to read the RSA public key from the device");
					}
					else
					{
						success = true;

						String pem = PEM.Create("PUBLIC KEY", pub);
						if (outputFiles == null)
						{
							Console.WriteLine(pem);
							quiet = true;
						}
						else
						{
							try
							{
								WriteTextFile(outputFiles[0], pem);
							}
							catch (Exception e)
							{
								Console.WriteLine("Failed to write the public key into file {0}", outputFiles[0]);
								Console.WriteLine("Error message: {0}", e.Message);
								success = false;
							}
						}
					}
					break;

				case Action.GetPri:
					byte[] pri;
					// The private key read back from the device is wrapped under an RSA PRIVATE
					// KEY header, then printed or written to the output file.
					if (!device.SamAv.PkiGetPrivateKey(programParameters.keyIndex, out pri))
					{
						Console.WriteLine("Failed to read the RSA private key from the device");
					}
					else
					{
						success = true;

						String pem = PEM.Create("RSA PRIVATE KEY", pri);
						if (outputFiles == null)
						{
							Console.WriteLine(pem);
							quiet = true;
						}
						else
						{
							try
							{
								WriteTextFile(outputFiles[0], pem);
							}
							catch (Exception e)
							{
								Console.WriteLine("Failed to write the private key into file {0}", outputFiles[0]);
								Console.WriteLine("Error message: {0}", e.Message);
								success = false;
							}
						}
					}
					break;

				case Action.SetKey:
					// A null result from LoadFromPem means the file could not be read as an RSA
					// private key, and the device is not contacted.
					RSAPrivateKey key = RSAPrivateKey.LoadFromPem(inputFiles[0]);
					if (key == null)
					{
						Console.WriteLine("Failed to read the RSA private key from the input file");
					}
					else
					{
						if (!device.SamAv.PkiSetPrivateKey(programParameters.keyIndex, key))
						{
							Console.WriteLine("Failed to write the RSA private key from the device");
						}
						else
						{
							success = true;
						}
					}
					break;

				default:
					Console.WriteLine("Unsupported action for SamAv");
					break;
			}

			return success;
		}
	}
}
