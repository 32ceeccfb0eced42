namespace Dmap
{
    /// <summary>
    /// An enumeration of the possible content types.
    /// </summary>
    internal enum ContentType : short
    {
      /// <summary>
      /// Char
      /// </summary>
      Char = 1,

      /// <summary>
      /// SignedLong
      /// </summary>
      SignedLong = 2,

      /// <summary>
      /// Short
      /// </summary>
      Short = 3,

      /// <summary>
      /// Long
      /// </summary>
      Long = 5,

      /// <summary>
      /// LongLong
      /// </summary>
      LongLong = 7,

      /// <summary>
      /// String
      /// </summary>
      String = 9,

      /// <summary>
      /// Date
      /// </summary>
      Date = 10,

      /// <summary>
      /// Version
      /// </summary>
      Version = 11,

      /// <summary>
      /// Container
      /// </summary>
      Container = 12,

      /// <summary>
      /// Raw
      /// </summary>
      Raw = 13
    }
}
