/*
 * Project kinds stored as one byte; Script shares Game's value 0.
 */
namespace CraftStudioCommon
{
    public enum ProjectType : byte
    {
        Game = 0,
        Movie = 1,

        Script = Game,
    }
}
