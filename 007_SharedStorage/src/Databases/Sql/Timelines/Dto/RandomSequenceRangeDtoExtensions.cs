/*
 * Adds an extension that turns a range DTO into a RandomSequenceRange by parsing its From and To
 * values.
 */
using CyveTor.Storage;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public static class RandomSequenceRangeDtoExtensions
    {
        public static RandomSequenceRange CreateRandomSequenceRange(this RandomSequenceRangeDto dto)
        {
            // A null DTO maps to a null range instead of throwing, so callers can pass optional
            // values straight through.
            if (dto == null)
            {
                return null;
            }
            return new RandomSequenceRange(
                RandomSequence.Parse(dto.From),
                RandomSequence.Parse(dto.To));
        }
    }
}
