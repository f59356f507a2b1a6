using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace EFCore.Tests
{
    // Classes a caller of the library writes: a record with a system id, a label edited through
    // SetValue and a length measured in the Distance domain, and the context that maps it.
    public class Gauge : CustomEFObject, ISystem
    {
        public long _SystemId { get; set; }

        public string _Label { get; set; }

        [NotMapped]
        public string Label { get { return _Label; } set { SetValue(_Label, value, v => _Label = v); } }

        public double _Length { get; set; }

        [NotMapped]
        public double Length
        {
            get { return GetMeasured(() => _Length, TestDatabase.DistanceDomain); }
            set { SetMeasured(Length, value, v => _Length = v, TestDatabase.DistanceDomain); }
        }
    }

    public class CallerContext : CoreContext
    {
        public CallerContext(string aNameOrConnectionString) : base(aNameOrConnectionString)
        {
        }

        public DbSet<Gauge> _Gauges { get; set; }
    }
}
