// Stand-in for the Wwise sound engine's Unity binding (global namespace): the engine runs once the
// host starts it with the game's installed banks; a bank is loaded if it is one of them. Switches
// and stopped sounds are recorded.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class AkSoundEngine
{
    private static HashSet<string> _installedBanks;

    /// <summary>Every switch set, with its group, state and object.</summary>
    public static readonly List<(string Group, string State, GameObject Source)> Switches = new List<(string, string, GameObject)>();
    public static readonly List<uint> Stopped = new List<uint>();

    /// <summary>Starts the engine; the host names the banks the game ships.</summary>
    public static void Start(IEnumerable<string> installedBanks) => _installedBanks = new HashSet<string>(installedBanks);

    public static bool IsInitialized() => _installedBanks != null;

    internal static bool IsInstalled(string bank) => _installedBanks != null && _installedBanks.Contains(bank);

    public static void SetSwitch(string switchGroup, string switchState, GameObject gameObject) => Switches.Add((switchGroup, switchState, gameObject));

    public static void StopPlayingID(uint playingId) => Stopped.Add(playingId);
}

public static class AkBankManager
{
    private static readonly HashSet<string> Loaded = new HashSet<string>();

    /// <summary>Every bank asked for, in order.</summary>
    public static readonly List<string> Requested = new List<string>();

    /// <summary>Answers through the callback at once: loaded, already loaded, or not found.</summary>
    public static void LoadBankAsync(string name, AkCallbackManager.BankCallback callback)
    {
        Requested.Add(name);
        AKRESULT result;
        if (!AkSoundEngine.IsInstalled(name))
        {
            result = AKRESULT.AK_FileNotFound;
        }
        else
        {
            result = Loaded.Add(name) ? AKRESULT.AK_Success : AKRESULT.AK_BankAlreadyLoaded;
        }
        callback(0u, IntPtr.Zero, result, null);
    }
}

public static class AkCallbackManager
{
    public delegate void BankCallback(uint bankId, IntPtr inMemoryBankPtr, AKRESULT result, object cookie);
}

public enum AKRESULT
{
    AK_Success,
    AK_FileNotFound,
    AK_BankAlreadyLoaded
}

public class AkBank : MonoBehaviour
{
}
