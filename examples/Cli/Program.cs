/*
 * Console host for the command line: does for command-line requests what App.OnStartup does on
 * Windows, passing the arguments to CliHost.RunAsync and exiting with its code.
 */
return await ProcessForgeUltimate.CliHost.RunAsync(args);
