namespace GameScan.Core.Configuration;

/// <summary>How the user signed in.</summary>
public enum SignInMethod { CaldeTor, Account }
