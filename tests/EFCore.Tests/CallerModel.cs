/*
 * Entity classes and a context as a caller of the library would write them. Each mapped value sits
 * in an underscore-named property, and a [NotMapped] public property wraps it: it writes through
 * SetValue or SetMeasured, or calls LoadData on a list before returning it. In its constructor
 * Route wires each owned collection with an accessor back to itself and a setter that points the
 * child at the route, and Step and Mark hold an EFOwnership that links them back to their Route.
 * CallerContext adds four sets to CoreContext's model and configures the Route–Badge one-to-one
 * and the Sticker–Gauge many-to-many.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using EFCore.ValidationExt;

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
            // The old value passed in is the getter's result, read through GetMeasured, not the
            // raw _Length field.
            set { SetMeasured(Length, value, v => _Length = v, TestDatabase.DistanceDomain); }
        }
    }

    // An owner with a positional list, a sorted list, a single child and a one-to-one part.
    public class Route : CustomEFObject
    {
        public Route()
        {
            // Each list receives its owner, an accessor for the property that holds the list, and
            // a setter that links a child to its owner.
            _Steps = new EFList<Route, Step>(this, t => t._Steps, (c, o) => c.Route = o);
            _Marks = new EFList<Route, Mark>(this, t => t._Marks, (c, o) => c.Route = o);
            _Plate = new EFSingleChild<Route, Plate>(this, t => t._Plate, (c, o) => c.Route = o, false);
            // _Badge reads and writes Badge.Child, so Badge has to exist before EF or a caller
            // touches _Badge.
            Badge = new EFOneToOne<Route, Badge>(this, t => t._Badge, (c, o) => c.Route = o);
            // Note has no Route property, so this list is given no setter to link a child back to
            // its owner.
            _Notes = new EFList<Route, Note>(this, t => t._Notes, null);
        }

        public string _Name { get; set; }

        [NotMapped]
        public IEnumerable<Step> OpenSteps { get { return _Steps; } }

        public EFList<Route, Step> _Steps { get; private set; }

        [NotMapped]
        public EFList<Route, Step> Steps { get { _Steps.LoadData(); return _Steps; } }

        public EFList<Route, Mark> _Marks { get; private set; }

        [NotMapped]
        public EFList<Route, Mark> Marks { get { _Marks.LoadData(); return _Marks; } }

        public EFSingleChild<Route, Plate> _Plate { get; private set; }

        [NotMapped]
        public EFOneToOne<Route, Badge> Badge { get; private set; }

        public Badge _Badge { get { return Badge.Child; } set { Badge.Child = value; } }

        // A list of a type the context does not map.
        [NotMapped]
        public EFList<Route, Note> _Notes { get; private set; }

        [NotMapped]
        public EFList<Route, Note> Notes { get { _Notes.LoadData(); return _Notes; } }
    }

    public class Step : CustomEFObject, IPositional
    {
        public Step()
        {
            // The list accessor goes through Steps, whose getter calls LoadData before it returns
            // the list.
            _Route = new EFOwnership<Route, Step>(this, t => t.Route, t => t.Steps);
        }

        public string _Name { get; set; }

        public int _Position { get; set; }

        [NotMapped]
        public int Position { get { return _Position; } set { SetValue(_Position, value, v => _Position = v); } }

        public EFOwnership<Route, Step> _Route { get; private set; }

        /// <summary>
        /// The foreign key value and the navigation below both live in _Route, so setting either
        /// one goes through the same ownership object.
        /// </summary>
        public long? RouteId { get { return _Route.OwnerId; } set { _Route.OwnerId = value; } }

        public Route Route { get { return _Route.Owner; } set { _Route.Owner = value; } }

        /// <summary>
        /// Counts every call the library makes to OnDeleting on this step.
        /// </summary>
        public int DeletingCalls;

        protected override void OnDeleting()
        {
            DeletingCalls++;
        }
    }

    public class Mark : CustomEFObject, IComparable<Mark>
    {
        public Mark()
        {
            _Route = new EFOwnership<Route, Mark>(this, t => t.Route, t => t.Marks);
        }

        public string _Name { get; set; }

        [NotMapped]
        public string Name { get { return _Name; } set { SetValue(_Name, value, v => _Name = v); } }

        public EFOwnership<Route, Mark> _Route { get; private set; }

        public long? RouteId { get { return _Route.OwnerId; } set { _Route.OwnerId = value; } }

        public Route Route { get { return _Route.Owner; } set { _Route.Owner = value; } }

        public int CompareTo(Mark aOther)
        {
            // Ordinal comparison orders by character code, so "B" sorts before "a" (66 before 97),
            // and a null name sorts before any string.
            return string.CompareOrdinal(_Name, aOther._Name);
        }
    }

    public class Plate : CustomEFObject
    {
        public string _Size { get; set; }

        /// <summary>
        /// Unlike Step and Mark, Plate keeps its owner in plain properties with no EFOwnership.
        /// </summary>
        public long? RouteId { get; set; }

        public Route Route { get; set; }
    }

    public class SteelPlate : Plate
    {
        public string _Grade { get; set; }
    }

    public class Badge : CustomEFObject
    {
        public string _Text { get; set; }

        /// <summary>
        /// With the mapping in CallerContext, Badge is the required dependent side, and in EF6 it
        /// shares its key with its Route.
        /// </summary>
        public Route Route { get; set; }
    }

    public class Note : CustomEFObject
    {
        public string _Text { get; set; }
    }

    // An object kept outside any context whose owned list has no writable property.
    public class Folder : CustomEFObject
    {
        public Folder()
        {
            Notes = new EFList<Folder, Note>(this, t => t.Notes, null);
        }

        /// <summary>
        /// Getter-only, so the list can be set only in the constructor.
        /// </summary>
        public EFList<Folder, Note> Notes { get; }
    }

    // A plain object, not a CustomEFObject, checked by the library's range attribute.
    public class Beam
    {
        [RangeAttributeExt(500, 2000, TestDatabase.DistanceDomain, true)]
        public double Span { get; set; }
    }

    // A record validated by the library's attributes; Reach and Span are distances stored in metres.
    public class Sample : CustomEFObject
    {
        [GreaterThan(0.0), DisplayName("Width"), Category("Size")]
        public double Width { get; set; }

        [GreaterThanOrEqual(1000.0, TestDatabase.DistanceDomain)]
        public double Reach { get; set; }

        [RangeAttributeExt(500, 2000, TestDatabase.DistanceDomain, true)]
        public double Span { get; set; }

        [ListIsEmpty]
        public List<Step> Steps { get; set; } = new List<Step>();

        [ValidateObject]
        public UnitOfMeasure Unit { get; set; }
    }

    // A record whose own check reads its code without testing for null.
    public class Sensor : CustomEFObject, IValidatableObject
    {
        public string _Code { get; set; }

        public IEnumerable<ValidationResult> Validate(ValidationContext aContext)
        {
            // Because of yield, this check runs only when the results are enumerated, not when
            // Validate is called.
            if (_Code.Length > 8)
                yield return new ValidationResult("The code is too long.");
        }
    }

    // A record linked to many gauges through a join table.
    public class Sticker : CustomEFObject
    {
        /// <summary>
        /// Starts empty, so a new Sticker has a list to add to before EF loads anything.
        /// </summary>
        public List<Gauge> Gauges { get; set; } = new List<Gauge>();
    }

    public class CallerContext : CoreContext
    {
        public CallerContext(string aNameOrConnectionString) : base(aNameOrConnectionString)
        {
        }

        public DbSet<Gauge> _Gauges { get; set; }

        public DbSet<Route> _Routes { get; set; }

        public DbSet<Sensor> _Sensors { get; set; }

        public DbSet<Sticker> _Stickers { get; set; }

        protected override void OnModelCreating(DbModelBuilder aModelBuilder)
        {
            // The base runs first, so whatever configuration CoreContext makes comes ahead of the
            // two mappings below.
            base.OnModelCreating(aModelBuilder);
            // The Route's badge is optional, but a Badge needs a Route.
            aModelBuilder.Entity<Route>().HasOptional(t => t._Badge).WithRequired(t => t.Route);
            // WithMany() with no argument gives Gauge no navigation back to its stickers.
            aModelBuilder.Entity<Sticker>().HasMany(t => t.Gauges).WithMany();
        }
    }
}
