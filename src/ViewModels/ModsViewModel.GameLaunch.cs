/*
 * Starts the game for the active client after a chain of guards: there must be a client, a press
 * within 5 s of the last one is ignored, the game must not be running already and its executable
 * must exist. If Game Center is closed or still starting, the folder and realm checks run first,
 * then Play waits for Game Center to finish looking for updates and re-checks the client
 * afterwards. Otherwise those checks run after the pending-update prompt and Game Center is only
 * made sure to be running. The game then starts either through a Steam URL or directly from the
 * executable, IsLaunching is set and the window may step aside. The file also declares two private
 * enums and ModConflict, which pairs two mods with the catalog rule between them.
 */
using Microsoft.Win32;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Calvomex.ModManager.ViewModels;

public partial class ModsViewModel : ObservableObject
{
    /// <summary>
    /// Being async void, nothing awaits this method, so every failure is caught at its end instead
    /// of escaping.
    /// </summary>
    private async void Play(string? arguments)
    {
        try
        {
            var path = ActiveClientPath;
            if (string.IsNullOrEmpty(path))
            {
                Logger.Info("Play pressed with no active client");
                return;
            }
            // The timestamp is set again just before the launch, so the 5 s window also counts
            // from the real start after a long Game Center wait.
            var now = DateTime.UtcNow;
            if ((now - _lastPlayClick).TotalSeconds < 5)
            {
                Logger.Info("Play ignored (pressed again within 5s)");
                return;
            }
            _lastPlayClick = now;
            if (GameClientService.IsClientRunning(path))
            {
                SetNotice(Loc("Mods.GameAlreadyRunning", "The game is already running."), 5);
                Logger.Info("Play pressed while the game is already running");
                return;
            }
            var exe = Path.Combine(path, "WorldOfTanks.exe");
            if (!File.Exists(exe))
            {
                Logger.Error($"Play: no game executable at {exe}");
                return;
            }
            // The out value is when Game Center started; it is replaced with the current time when
            // Play starts Game Center itself.
            var gameCenterUpdateCheck = GameClientService.GameCenterUpdateCheck(path, out var gameCenterStarted);
            var waitForGameCenter = gameCenterUpdateCheck == GameClientService.UpdateCheck.GameCenterClosed ||
                gameCenterUpdateCheck == GameClientService.UpdateCheck.StillStarting;
            if (waitForGameCenter)
            {
                // Both checks run before anything is started, so returning here leaves Game Center
                // and the wait untouched.
                if (CheckGameFolderMoved())
                {
                    Logger.Info("Play: the game was updated since the mods were installed, following it first");
                    return;
                }
                if (!ConfirmRealmBeforeLaunch())
                    return;
                // Game Center starts by itself when launched on its own, to look for updates.
                if (gameCenterUpdateCheck == GameClientService.UpdateCheck.GameCenterClosed)
                {
                    gameCenterStarted = DateTime.Now;
                    GameClientService.StartGameCenter();
                }
                Logger.Info("Play: waiting for Game Center to look for updates before the game is started");
                var gameCenterWaiting = Loc("Mods.GameCenterWaiting",
                    "Waiting for Game Center to check for game updates...");
                // The finally block clears the busy state and the notice even if the wait throws.
                // It clears the notice only while it still shows the waiting text, so a notice set
                // meanwhile stays.
                IsLaunching = true;
                SetNotice(gameCenterWaiting, 0);
                bool gameCenterChecked;
                try
                {
                    gameCenterChecked = await GameClientService.WaitForGameCenterCheckAsync(
                        path, gameCenterStarted, TimeSpan.FromSeconds(GameCenterCheckSeconds));
                }
                finally
                {
                    IsLaunching = false;
                    if (NoticeText == gameCenterWaiting)
                        SetNotice(string.Empty, 0);
                }
                // The user can pick another client during the await, so the captured path is
                // compared again, ignoring case.
                if (!string.Equals(path, ActiveClientPath, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("Play: another client was chosen while waiting for Game Center, nothing started");
                    return;
                }
                if (GameClientService.IsClientRunning(path))
                {
                    SetNotice(Loc("Mods.GameAlreadyRunning", "The game is already running."), 5);
                    Logger.Info("Play: the game was started elsewhere while waiting for Game Center");
                    RefreshGameRunning();
                    return;
                }
                if (!gameCenterChecked)
                {
                    // Game Center had still not finished within the wait.
                    Logger.Info($"Play: Game Center had not finished looking for updates after {GameCenterCheckSeconds} s");
                    var answer = AppDialog.Show(Loc("Mods.GameCenterNotChecked",
                        "Game Center has not finished checking for game updates yet, so it is not known whether this game is up to date.\n\n" +
                        "Started now, an outdated game is turned away at the login screen.\n\n" +
                        "Let Game Center finish, then start the game again."),
                        Loc("Clients.RemoveTitle", "Attention"),
                        Loc("Mods.GameUpdateOpenCenter", "Open Game Center"),
                        Loc("Mods.GameUpdatePlayAnyway", "Start anyway"),
                        MessageBoxImage.Warning);
                    // Yes opens Game Center and No starts anyway; any other result, such as
                    // closing the dialog, cancels.
                    if (answer == MessageBoxResult.Yes)
                    {
                        GameClientService.ShowGameCenter();
                        return;
                    }
                    if (answer != MessageBoxResult.No)
                    {
                        Logger.Info("Play: cancelled with Game Center still looking for updates");
                        return;
                    }
                    Logger.Info("Play: starting anyway with Game Center still looking for updates");
                }
            }
            // This runs on both paths, after any wait, so an update found during the wait is also
            // reported.
            var pendingUpdate = GameClientService.PendingClientUpdate(ActiveClientPath);
            if (pendingUpdate != null)
            {
                var answer = AppDialog.Show(string.Format(Loc("Mods.GameUpdatePending",
                    "Game Center has an update for this game that has not been applied yet ({0}).\n\n" +
                    "Started now, the game runs the old version and is turned away at the login screen.\n\n" +
                    "Apply the update in Game Center first."), pendingUpdate),
                    Loc("Clients.RemoveTitle", "Attention"),
                    Loc("Mods.GameUpdateOpenCenter", "Open Game Center"),
                    Loc("Mods.GameUpdatePlayAnyway", "Start anyway"),
                    MessageBoxImage.Warning);
                if (answer == MessageBoxResult.Yes)
                {
                    GameClientService.ShowGameCenter();
                    return;
                }
                if (answer != MessageBoxResult.No)
                {
                    Logger.Info("Play: cancelled with the client update still waiting");
                    return;
                }
                Logger.Info("Play: starting anyway with the client update still waiting");
            }
            // On the path without the wait, the folder and realm checks come only after the
            // pending-update prompt.
            if (!waitForGameCenter)
            {
                if (CheckGameFolderMoved())
                {
                    Logger.Info("Play: the game was updated since the mods were installed, following it first");
                    return;
                }
                if (!ConfirmRealmBeforeLaunch())
                    return;
                // Game Center goes up with the game, so anything that needs it to update is reachable without a trip to it.
                GameClientService.EnsureGameCenterRunning(ActiveClientPath);
            }
            _lastPlayClick = DateTime.UtcNow;
            // The route taken is recorded. The Steam URL is opened through the shell and carries
            // none of the arguments.
            if (StartsThroughSteam(arguments))
            {
                _launchedThroughSteam = true;
                Process.Start(new ProcessStartInfo
                {
                    FileName = "steam://rungameid/1407200",
                    UseShellExecute = true
                });
                Logger.Info($"Game launched through Steam: steam://rungameid/1407200 ({ActiveClientPath})");
            }
            else
            {
                _launchedThroughSteam = false;
                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = arguments ?? string.Empty,
                    WorkingDirectory = ActiveClientPath,
                    UseShellExecute = true
                });
                Logger.Info($"Game launched: {exe}{(string.IsNullOrEmpty(arguments) ? "" : " " + arguments)}");
            }
            // Left on after a successful start; within this method only the catch block turns it
            // off.
            IsLaunching = true;
            if (_configuration.Config.Options.MinimizeOnPlay)
            {
                (Application.Current?.MainWindow as Views.MainWindow)?.StepAsideForGame();
            }
        }
        catch (Exception ex)
        {
            IsLaunching = false;
            RefreshGameRunning();
            Logger.Error("Failed to launch the game", ex);
            // Only these two native error codes get a dialog pointing to the launchers; other
            // failures are just logged.
            if (ex is System.ComponentModel.Win32Exception win32 &&
                (win32.NativeErrorCode == 1260 || win32.NativeErrorCode == 4551))
            {
                AppDialog.Show(
                    Loc("Mods.LaunchBlockedByPolicy",
                        "Windows did not let the app start the game: a policy on this computer blocks it, such as a security or parental control setting.\n\n" +
                        "Start the game from its launcher (Game Center or Steam). Installed mods work there too."),
                    Loc("Clients.RemoveTitle", "Attention"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
    private enum BusyAction
    {
        None,
        Installing,
        Applying,
        Updating
    }
    private enum SelectionSync
    {
        Keep,
        FromManifest,
        DropRemoved
    }
}

/// <summary>
/// Immutable pair of two mods and the catalog rule that relates them; all three values are fixed at
/// construction.
/// </summary>
public class ModConflict
{
    public ModConflict(ModItem mod, ModItem other, CatalogConflictRule rule)
    {
        Mod = mod;
        Other = other;
        Rule = rule;
    }

    public ModItem Mod { get; }

    public ModItem Other { get; }

    public CatalogConflictRule Rule { get; }
}
