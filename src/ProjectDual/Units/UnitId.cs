/*
 * Unit type ids kept as int constants rather than an enum, so they pass straight to int unitType
 * parameters without a cast; None is 0.
 */
namespace ProjectDual.Units
{
    /// <summary>
    /// Unit 타입 ID 상수
    /// </summary>
    public static class UnitId
    {
        public const int None       = 0;
        public const int Swordsman  = 1;
        public const int Tank       = 2;
        public const int Archer     = 3;
        public const int Knight     = 4;
        public const int Priest     = 5;
        public const int Mage       = 6;
        public const int Assassin   = 7;
        public const int Paladin    = 8;
        public const int Dragon     = 9;
        public const int Giant      = 10;
        /// <summary>
        /// Skeleton and Spirit sit at 200 and 201, apart from the 1 to 10 block.
        /// </summary>
        public const int Skeleton   = 200;
        public const int Spirit     = 201;
    }
}
