/*
 * Entry point of "Hydra Connect Updater.exe". The agent starts it from its update cache with the
 * path of the UpdateInstallRequest it wrote; PortableUpdateInstaller does the rest, and the exit
 * code is 0 only when the new client reported healthy.
 */
using dorvefen.hydra_connect.Update;

return args.Length == 1 ? new PortableUpdateInstaller().Run(args[0]) : 2;
