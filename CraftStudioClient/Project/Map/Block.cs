namespace CraftStudio.Project.Map
{
    /// <summary>
    /// Map block sizes: a block is tile size × VectorSize units wide.
    /// </summary>
    internal static class Block
    {
        /// <summary>
        /// 0.0625 is 1/16, so TileSize 16 gives 1 unit and TileSize 32 gives 2.
        /// </summary>
        public const float VectorSize = 0.0625f;
    }
}
