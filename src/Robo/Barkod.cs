/*
 * Holds an integer Id and an optional integer value per record.
 */
namespace ROBO
{
    public class Barkod
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable, so a record may have no value set.
        /// </summary>
        public int? Barkod1 { get; set; }
    }
}
