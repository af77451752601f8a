namespace CraftStudioMasterCommon
{
    // Sent as one byte by the master server (and by the client when it logs on a project server).
    public enum UserAccountType : byte
    {
        Free,
        Basic,
        BetaTester,
        Premium,
        Moderator,
        Administrator,
        Developer,
        CSStaff,
        OldUser,
        PremiumIndieDev,
        PremiumIronNugget,
        PremiumRustySpike,
        PremiumSapphireGaze,
        PremiumCrownJewel,
        PremiumCrownJewel2012,
        PremiumFree2WeeksTesting,
    }
}
