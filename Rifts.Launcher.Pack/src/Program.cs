/*
 * Runs the packaging tool with the command-line arguments and returns its exit code.
 */
using Rifts.Launcher.Core;

return Packaging.Run(args);
