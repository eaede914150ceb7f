// The start: does BepInEx's part and no more. The stand-in Chainloader is handed the plug-in's assembly, gives it
// its settings file (BepInEx/config/mh.ValheimUtilsByAi.cfg under the working folder) and runs its Awake, which
// binds every feature and applies every patch; what the plug-in logs shows on the console.
using BepInEx.Bootstrap;

Chainloader.Start(typeof(ValheimUtilsByAi.Plugin).Assembly);
