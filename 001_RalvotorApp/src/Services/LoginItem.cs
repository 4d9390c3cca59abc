using Ralvotor.Core;
using Ralvotor.Core.Preferences;

using Microsoft.Win32;

namespace Ralvotor.App.Services;

/// <summary>Ralvotor's login item: a run entry in the current user's registry.</summary>
internal static class LoginItem {
   const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
   const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

   /// <summary>A stand-in key for the run entries, taken from RALVOTOR_STARTUP_KEY in debug builds.</summary>
   static string? Stand => App.IsDebug && Environment.GetEnvironmentVariable("RALVOTOR_STARTUP_KEY") is { Length: > 0 } key ? key : null;

   /// <summary>
   /// A debug build with RALVOTOR_STARTUP_KEY set keeps every read and write off the real Run key.
   /// </summary>
   static string Run => Stand ?? RunKey;
   static string Approved => Stand is { } stand ? stand + @"\Approved" : ApprovedKey;

   /// <summary>
   /// ProcessPath can be null; the fallback is the executable beside the app's files.
   /// </summary>
   static string Program => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Ralvotor.exe");
   static string Name => StartupEntry.NameFor(Updater.PackId);

   /// <summary>The state of the login item, read from the run entry and its approval; disabled where the registry cannot be read.</summary>
   public static StartupState State {
      get {
         try {
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(Run);
            using RegistryKey? approved = Registry.CurrentUser.OpenSubKey(Approved);

            // Approval bytes come from the key Windows' startup settings write, so an item
            // switched off there reads as such.
            return StartupEntry.Read(run?.GetValue(Name) as string, Program, approved?.GetValue(Name) as byte[]);
         } catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) {
            Log.Write($"login item: could not be read: {ex.Message}");
            return StartupState.Disabled;
         }
      }
   }

   /// <summary>Writes the run entry, or removes it.</summary>
   public static void Set(bool on) {
      using RegistryKey run = Registry.CurrentUser.CreateSubKey(Run, writable: true);

      if (on) {
         // Only the Run value is written; any approval Windows stores for the name is left as it
         // is.
         run.SetValue(Name, StartupEntry.Command(Program), RegistryValueKind.String);
      } else {
         run.DeleteValue(Name, throwOnMissingValue: false);
      }

      Log.Write($"login item: {(on ? "on" : "off")} as \"{Name}\"{(Stand == null ? "" : " (in the stand-in key)")}");
   }

   /// <summary>Writes the run entry anew where the item is on but the entry is not as this version writes it.</summary>
   public static void Refresh() {
      try {
         string? command;
         using (RegistryKey? run = Registry.CurrentUser.OpenSubKey(Run)) {
            command = run?.GetValue(Name) as string;
         }

         // A disabled or missing item is never switched on here; only an enabled entry with a
         // stale command is rewritten.
         if (State != StartupState.Enabled || StartupEntry.IsCurrent(command, Program)) {
            return;
         }

         Set(true);
         Log.Write("login item: written anew, as this version writes it");
      } catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) {
         Log.Write($"login item: not written anew ({ex.GetType().Name})");
      }
   }

   /// <summary>Opens Windows' startup apps settings.</summary>
   public static void OpenWindowsSettings() => Shell.Open("ms-settings:startupapps");

   /// <summary>On uninstalling: removes each of Ralvotor's run entries that starts this program, with its approval.</summary>
   public static void RemoveForUninstall() {
      try {
         using RegistryKey? run = Registry.CurrentUser.OpenSubKey(Run, writable: true);
         if (run == null) {
            return;
         }

         using RegistryKey? approved = Registry.CurrentUser.OpenSubKey(Approved, writable: true);
         // Only Ralvotor-named entries that start this program go, so another install's entry stays in
         // place.
         foreach (string each in run.GetValueNames().Where(each => StartupEntry.IsRalvotorName(each) && StartupEntry.Starts(run.GetValue(each) as string, Program))) {
            run.DeleteValue(each, throwOnMissingValue: false);
            approved?.DeleteValue(each, throwOnMissingValue: false);
            Log.Write($"login item: \"{each}\" taken away on uninstalling");
         }
      } catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) {
         Log.Write($"login item: could not be taken away when uninstalling: {ex.GetType().Name}");
      }
   }
}
