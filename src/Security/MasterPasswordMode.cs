namespace RetirementPlanner.Security;

/// <summary>What the master-password dialog is asked to do.</summary>
public enum MasterPasswordMode
{
    Create,
    Unlock,
    /// <summary>
    /// VaultService accepts a change only while unlocked, and only after it re-checks the current
    /// password.
    /// </summary>
    Change
}
