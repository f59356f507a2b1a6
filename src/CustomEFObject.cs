/*
 * Base class for the data objects. It converts measured values between the stored unit and the
 * current unit system, and routes each property change through the context's OnDataChanging check
 * and its modification stack. It reports validation errors through IDataErrorInfo, including rules
 * an owner object adds through ValidateChild. Most of its work uses reflection over the runtime
 * type's public properties, which it sorts into owned collections (EFList, EFSingleChild), links
 * (EFLink, EFOneToOne), complex sub-objects and underscore-prefixed plain values. That same
 * sorting drives copying (ReadFrom), clearing (Reset), binding refresh, export ordering
 * (FillExportSequence) and XML writing and reading (Write, Read). ReadFrom locks notifications
 * while it copies, Reset raises one empty-name change at the end, and single edits notify the
 * owning list, then listeners, then Error.
 */
namespace EFCore {
    using System;
    using System.Linq;
    using System.ComponentModel.DataAnnotations;
    using System.Reflection;
    using System.Xml;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.ComponentModel;
    using EFCore.Properties;

    public abstract class CustomEFObject : IDataErrorInfo, INotifyPropertyChanged {
        /// <summary>
        /// Prefixes that GetDescription puts before each exception's full type name and before each
        /// stack trace block.
        /// </summary>
        public const string KeyExceptionType = "Exception Type:";
        public const string KeyExceptionStack = "Stack:";
        /// <summary>
        /// Set only through SetContext. When it is null, SetValue and SetMeasured skip the
        /// OnDataChanging check and pass a null modification stack.
        /// </summary>
        private CoreContext context;
        /// <summary>
        /// Non-null only during an import. The static Read sets it around Read(XmlElement), which
        /// passes it to Match and to created child items. ReadFrom sets it on source list items for
        /// the length of a list copy and then clears it.
        /// </summary>
        protected internal ImportContext importContext;

        /// <summary>
        /// Builds a text report of an exception and its whole InnerException chain, outermost
        /// first. Each level gives a KeyExceptionType line with the full type name, the message if
        /// it is non-empty, and the stack trace under a KeyExceptionStack line if that is
        /// non-empty. A blank line separates the levels. For an exception that was never thrown
        /// StackTrace is null, so only the type and message appear.
        /// </summary>
        public static string GetDescription(Exception exc) {
            var lResult = new System.Text.StringBuilder();
            lResult.AppendLine(KeyExceptionType + " " + exc.GetType().FullName);
            if (!string.IsNullOrEmpty(exc.Message))
                lResult.AppendLine(exc.Message);
            if (!string.IsNullOrEmpty(exc.StackTrace)) lResult.AppendLine(KeyExceptionStack).AppendLine(exc.StackTrace);
            // Reassigning the parameter walks down the chain; the loop ends at the innermost
            // exception, whose InnerException is null.
            while (exc.InnerException != null) {
                exc = exc.InnerException;
                lResult.AppendLine();
                lResult.AppendLine(KeyExceptionType + " " + exc.GetType().FullName);
                if (!string.IsNullOrEmpty(exc.Message))
                    lResult.AppendLine(exc.Message);
                if (!string.IsNullOrEmpty(exc.StackTrace)) lResult.AppendLine(KeyExceptionStack).AppendLine(exc.StackTrace);
            }
            // Trim removes the trailing line break left by the last AppendLine.
            return lResult.ToString()?.Trim();
        }

        /// <summary>
        /// Written to XML like any writable long, and read first by Read(XmlElement) so the import
        /// context can match on it before other values are set.
        /// </summary>
        [Key]
        [System.ComponentModel.Browsable(false)]
        virtual public long Id { get; set; }

        /// <summary>
        /// Stores the context on this object and on sub-objects reachable through its own
        /// properties, so SetValue and SetMeasured on those sub-objects see the same context. The
        /// sub-object's field is assigned directly, not through SetContext, so objects nested one
        /// level deeper are not visited here.
        /// </summary>
        internal void SetContext(CoreContext aContext) {
            this.context = aContext;
            // Selects writable complex CustomEFObject properties, plus any property whose
            // declaration has a private accessor returning void, that is, a private setter. The as
            // cast below drops values that are not CustomEFObject, and null values are skipped.
            foreach (PropertyInfo lProp in GetType().GetProperties().Where(t =>
                (t.PropertyType.IsSubclassOf(typeof (CustomEFObject)) &&
                 t.PropertyType.IsComplex() && t.CanWrite) ||
                (t.DeclaringType.GetProperty(t.Name)
                    .GetAccessors(true)
                    .Any(
                        t1 => t1.IsPrivate && t1.ReturnType.Equals(typeof (void)))))) {
                CustomEFObject lValue = lProp.GetValue(this, null) as CustomEFObject;
                if (lValue != null) lValue.context = aContext;
            }
        }

        [System.ComponentModel.Browsable(false)]
        [NotMapped]
        public CoreContext Context => context;

        virtual public void FillNew() {
            //В открытом коде ничего не делать. Возможно будут унаследованные свойства по умолчанию в производных от текущего класса.
        }
        
        /// <summary>
        /// Converts a stored value for display. The value from aGetSource goes to the base unit
        /// through the domain's SourceUOM, then to the user's unit through _UOM, and is then
        /// rounded to _Precision digits. With no current unit system the raw value is returned
        /// unrounded. For example, if SourceUOM.ToBase leaves 1.23456 unchanged, _UOM.FromBase
        /// multiplies by 1000 and _Precision is 1, the result is 1234.6.
        /// </summary>
        public double GetMeasured(Func<double> aGetSource, long aDomain) {
            double result = aGetSource();
            if (CoreContext.CurrentUnitSystem != null) {
                var lDomain = CoreContext.CurrentUnitSystem.Domains.FirstOrDefault(t => t._Domain._SystemId == aDomain);
                // The domain is matched by _Domain._SystemId. A unit system that lacks the
                // requested domain raises an exception here instead of returning the unconverted
                // value.
                if (lDomain == null)
                    throw new ArgumentNullException("GetMeasured.CurrentUnitSystem.Domains", 
                        string.Format("Units domain SysID={0} is not found.", aDomain));
                result = lDomain._Domain.SourceUOM.ToBase(result);
                result = Math.Round(lDomain._UOM.FromBase(result), lDomain._Precision);
            }
            return result;
        }
        
        /// <summary>
        /// Same conversion as the delegate overload, for a value already in hand.
        /// </summary>
        public double GetMeasured(double aValue, long aDomain) {
            double result = aValue;
            if (CoreContext.CurrentUnitSystem != null) {
                var lDomain = CoreContext.CurrentUnitSystem.Domains.FirstOrDefault(t => t._Domain._SystemId == aDomain);
                if (lDomain == null)
                    throw new ArgumentNullException("GetMeasured.CurrentUnitSystem.Domains",
                        string.Format("Units domain SysID={0} is not found.", aDomain));
                result = lDomain._Domain.SourceUOM.ToBase(result);
                result = Math.Round(lDomain._UOM.FromBase(result), lDomain._Precision);
            }
            return result;
        }

        /// <summary>
        /// Nullable variant: null is returned unchanged whether or not a unit system is set, so the
        /// missing-domain exception is only thrown for a value that is present.
        /// </summary>
        public double? GetMeasured(double? aSourceValue, long aDomain) {
            if (aSourceValue.HasValue && (CoreContext.CurrentUnitSystem != null)) {
                var lDomain = CoreContext.CurrentUnitSystem.Domains.FirstOrDefault(t => t._Domain._SystemId == aDomain);
                if (lDomain == null)
                    throw new ArgumentNullException("GetMeasured.CurrentUnitSystem.Domains",
                        string.Format("Units domain SysID={0} is not found.", aDomain));
                aSourceValue = lDomain._Domain.SourceUOM.ToBase(aSourceValue.Value);
                aSourceValue = Math.Round(lDomain._UOM.FromBase(aSourceValue.Value), lDomain._Precision);
            }
            return aSourceValue;
        }
        
        /// <summary>
        /// Runs a calculation and maps ApplicationException to null, so a failed calculation shows
        /// as an empty value; any other exception type propagates. The indexer turns the same
        /// ApplicationException into a validation message.
        /// </summary>
        public T? GetCalculated<T>(Func<T> aGetSource) where T : struct {
            try {
                return aGetSource();
            } catch (ApplicationException) {
                return null;
            }
        }
        
        /// <summary>
        /// Formats with the domain's Precision as the digit count of the "n" format in the current
        /// culture, which adds group separators: with Precision 2, 1234.5 gives "1,234.50" under an
        /// English culture. No unit conversion is done here. Without a unit system or a matching
        /// domain the value uses the default ToString, and unlike GetMeasured no exception is
        /// thrown.
        /// </summary>
        public string GetMeasuredAsString(double aValue, long aDomain) {
            var lDomain = (CoreContext.CurrentUnitSystem == null)
                ? null
                : CoreContext.CurrentUnitSystem.Domains.FirstOrDefault(t => t._Domain._SystemId == aDomain);
            return lDomain != null ? aValue.ToString("n" + lDomain.Precision, CultureInfo.CurrentCulture) : aValue.ToString();
        }

        /// <summary>
        /// Setter counterpart of GetMeasured. Returns false if the value is unchanged or the
        /// context's OnDataChanging handler cancels the change. Otherwise it records a
        /// ChangeMeasuredProperty with the old value, the new value and the unit, hands that record
        /// and the assigning action to ModificationsStack.ChangeData (with a null stack when there
        /// is no context), and returns true. The values compared and recorded are display values,
        /// taken before conversion back to the stored unit.
        /// </summary>
        public bool SetMeasured(double aOldValue, double aNewValue, Action<double> aSetter, long aDomain) {
            // Exact double comparison: 1.0 and 1.0000001 count as a change.
            if (aOldValue == aNewValue) return false;
            // The property name is cut from the setter delegate's method name, taking the
            // characters from index 5 up to the first '>'. A name of the form "<set_Length>..."
            // yields "Length"; a name with no '>' makes Substring throw.
            string lProperty = aSetter.Method.Name.Substring(5, aSetter.Method.Name.IndexOf('>') - 5);
            // Reads the companion property named with an underscore before the derived name, e.g.
            // "_Length", and passes its value as the unit in the change records. The type must
            // declare that property.
            var lUnit = GetType().GetProperty("_" + lProperty).GetValue(this, null);
            // A true result from OnDataChanging means a handler vetoed the change, so nothing is
            // assigned or recorded.
            if ((Context != null) &&
                Context.OnDataChanging(new MeasuredPropertyChangingEventArgs(this, lProperty, aOldValue, aNewValue, lUnit))) return false;
            Action lOnExecute = () => {
                // The conversion works on a copy, so a second run starts again from the value
                // passed in.
                double lValue = aNewValue;
                // Reverses GetMeasured: the entered value goes from the user's unit to base with
                // _UOM.ToBase, then to the stored unit with SourceUOM.FromBase, and is not
                // rounded. With the factors from the GetMeasured example, an entered 1234.6 is
                // stored as 1.2346. Without a unit system the value is stored as entered.
                if (CoreContext.CurrentUnitSystem != null) {
                    var lDomain = CoreContext.CurrentUnitSystem.Domains.FirstOrDefault(t => t._Domain._SystemId == aDomain);
                    //Измерения значения согласно системе исчислений.
                    lValue = lDomain._UOM.ToBase(lValue);
                    //Пересчет измеренных значений в формат Базы Данных.
                    lValue = lDomain._Domain.SourceUOM.FromBase(lValue);
                }
                //Установка значения.
                aSetter(lValue);
                //Информирование подписчиков (для обновления привязок).
                if (!notificationsLocked)
                    _PropertyChanged(lProperty);
            };
            DataModification lChangeData = new ChangeMeasuredProperty(
                this, lProperty, aOldValue, aNewValue, lUnit);
            // ModificationsStack.ChangeData decides whether and when lOnExecute runs; the change
            // record and the action are passed together.
            ModificationsStack.ChangeData(Context != null ? Context.Modifications : null, lChangeData, lOnExecute);
            return true;
        }

        /// <summary>
        /// Generic setter for non-measured properties. It follows the same flow as SetMeasured,
        /// without unit conversion or a unit value, and records a ChangeProperty. Object.Equals is
        /// used, so two nulls count as equal and value types compare by value after boxing. Unlike
        /// SetMeasured it returns nothing, so a caller cannot tell a veto from a change.
        /// </summary>
        public void SetValue<T>(T aOldValue, T aNewValue, Action<T> aSetter) {
            if (!Equals(aOldValue, aNewValue)) {
                // Same name derivation as in SetMeasured.
                string lProperty = aSetter.Method.Name.Substring(5, aSetter.Method.Name.IndexOf('>') - 5);
                if ((Context != null) && Context.OnDataChanging(new ObjectChangingEventArgs(this, lProperty, aOldValue, aNewValue)))
                    return;
                Action lOnExecute = () => {
                    //Установка значения.
                    aSetter(aNewValue);
                    //Информирование подписчиков (для обновления привязок).
                    if (!notificationsLocked)
                        _PropertyChanged(lProperty);
                };
                DataModification lChangeData = new ChangeProperty(this, lProperty, aOldValue, aNewValue);
                ModificationsStack.ChangeData(Context != null ? Context.Modifications : null, lChangeData, lOnExecute);
            }
        }

        /// <summary>
        /// IDataErrorInfo object-level error. It returns the first failure from attribute
        /// validation of the whole object plus checks added along the owner chain through
        /// ValidateChild, or null when everything passes.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        virtual public string Error {
            get {
                var lValidationContext = new ValidationContext(this, null, null);
                var lFailedChecks = new List<ValidationResult>();
                // Without validateAllProperties, Validator checks only [Required] on properties,
                // then type-level attributes and IValidatableObject; the indexer reports the other
                // property attributes.
                Validator.TryValidateObject(this, lValidationContext, lFailedChecks);
                var lOwner = GetOwner();
                if (lOwner != null) {
                    ValidationContext lContext = new ValidationContext(this, null, null);
                    // A fresh context on this object lets the owner add rules about its children
                    // that this type does not declare itself.
                    lOwner.ValidateChild(lContext, lFailedChecks);
                }
                if (lFailedChecks.Count > 0) {
                    // A result with no member names is an object-level error and is preferred.
                    // Otherwise the first result is prefixed with the display name of its first
                    // member, e.g. "Width: value is too large". It falls back to the bare message
                    // when that member is not a property of this type.
                    var lResult = lFailedChecks.FirstOrDefault(t => (t.MemberNames.Count() == 0));
                    if (lResult == null) { //Если результат не содержит информации о неодходимом свойстве об ошибке.
                        lResult = lFailedChecks.FirstOrDefault();
                        //Определение свойства результата проверки.
                        var lProperty = GetType().GetProperty(lResult.MemberNames.FirstOrDefault());
                        if (lProperty != null)
                            return $"{lProperty.GetDisplayName()}: {lResult.ErrorMessage}";
                    }
                    return lResult.ErrorMessage;
                }
                return null;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public virtual string this[string columnName] {
            get {
                // Dotted paths, and the Error and indexer members themselves, are not validated
                // here.
                var lExcluded = new[] { "Error", "Item" };
                if (columnName.Contains('.') || lExcluded.Contains(columnName))
                    return string.Empty;
                PropertyInfo lProperty = GetType().GetProperty(columnName);
                if (lProperty == null)
                    return string.Empty;
                // A property without a setter may be a calculated one. If the type has a method
                // named Get plus the column name, that method is invoked so a calculation failure
                // can be shown. An ApplicationException becomes the formatted
                // ErrorInTheCalculation_F1 message; any other inner exception is rethrown
                // unwrapped from the TargetInvocationException.
                if (!lProperty.CanWrite) { //Вероятно вычисляемое свойство, либо сформирован сбой при происке ссылки или данных
                    MethodInfo lGetProperty = GetType().GetMethod("Get" + columnName);
                    if (lGetProperty != null) {
                        try {
                            lGetProperty.Invoke(this, null);
                        } catch (TargetInvocationException lExc) { //В случае ошибки вызываем сброс и анализ свойства.
                            if (lExc.InnerException is ApplicationException)
                                return string.Format(Resources.ErrorInTheCalculation_F1, lExc.InnerException.Message);
                            throw lExc.InnerException;
                        }
                    }
                }
                // The property is read again after the calculation check, and an exception from
                // its getter is not caught here.
                var value = GetType().GetProperty(columnName).GetValue(this, null);
                //Проверка ограничений у свойства
                var lValidationContext = new ValidationContext(this, null, null) { MemberName = columnName };
                var lFailedChecks = new List<ValidationResult>();
                // Checks only this property's validation attributes against its current value; the
                // owner then adds its child rules for the same member name.
                Validator.TryValidateProperty(value, lValidationContext, lFailedChecks);
                var lOwner = GetOwner();
                if (lOwner != null) {
                    //Для обработки не избыточных ограничений в подчиненных объектах.
                    ValidationContext lContext = new ValidationContext(this, null, null) { MemberName = columnName };
                    lOwner.ValidateChild(lContext, lFailedChecks);
                }
                // Only the first failure is reported, whether it came from attributes or from the
                // owner.
                return (lFailedChecks.Count > 0) ? lFailedChecks[0].ErrorMessage : string.Empty;
            }
        }

        /// <summary>
        /// Copies one property from aDataSource into this object. The source must have a property
        /// of that name with exactly the same type, and interface-typed properties are skipped.
        /// Collections, links, single children and one-to-one relations delegate to their own
        /// ReadFrom through reflection, and complex sub-objects are copied recursively. Plain
        /// values are copied only for writable value-type or string properties whose name starts
        /// with '_', whose first "Id" is not at the end, and which have no CalculatedFrom. So
        /// "_Width" is copied, while "_OwnerId" and names without the underscore are not.
        /// </summary>
        public void ReadFrom(CustomEFObject aDataSource, ReadContext aLinksSource, PropertyInfo aProperty,
            Func<CustomEFObject, string, bool> aSkip = null) {
            var lProperty = aDataSource.GetType().GetProperty(aProperty.Name);
            if (lProperty == null || lProperty.PropertyType != aProperty.PropertyType)
                return;
                if (aProperty.PropertyType.IsInterface)
                    return;
                // Only a collection whose property has no setter in its declaring type, that is, a
                // list this object holds, is handled by this branch.
                if (aProperty.PropertyType.IsSubclassOfGeneric(typeof(EFList<,>)) && !aProperty.DeclaringType.GetProperty(aProperty.Name).CanWrite) //Если свойство реализовано не самой коллекцией.
                {
                    // Source items carry the source's import context only while the list's
                    // ReadFrom runs, and are set back to null afterwards.
                    var lDataSource = lProperty.GetValue(aDataSource, null);
                    (lDataSource as IEnumerable<CustomEFObject>).ToList()
                        .ForEach(t => t.importContext = aDataSource.importContext);
                    lDataSource.GetType().GetMethod("ReadFrom")
                        .Invoke(aProperty.GetValue(this, null), new[] { lDataSource, aLinksSource, aSkip });
                (lDataSource as IEnumerable<CustomEFObject>).ToList()
                    .ForEach(t => t.importContext = null);
            } else {
                if (aProperty.PropertyType.IsSubclassOfGeneric(typeof(EFLink<,>))) {
                    //Определение ссылки из приемника и подсового свойства
                    var lMyLink = aProperty.GetValue(this, null);
                    //Импорт, а не чтение ссылки должено обеспечить копирование всех необходимых данных в новый код.
                    var lEntity = aProperty.GetValue(aDataSource, null);
                    // The link's ReadFrom receives the source object's link value together with
                    // aLinksSource.
                    lMyLink.GetType().GetMethod("ReadFrom").Invoke(lMyLink, new[] { lEntity, aLinksSource });
                } else if (aProperty.PropertyType.IsSubclassOfGeneric(typeof(EFSingleChild<,>))) {
                    var lDataSource = aProperty.GetValue(aDataSource, null);
                    lDataSource.GetType().GetMethod("ReadFrom")
                        .Invoke(aProperty.GetValue(this, null), new[] { lDataSource, aLinksSource });
                } else if (aProperty.PropertyType.IsSubclassOfGeneric(typeof(EFOneToOne<,>))) {
                    var lDataSource = aProperty.GetValue(aDataSource, null);
                    lDataSource.GetType().GetMethod("ReadFrom")
                        .Invoke(aProperty.GetValue(this, null), new[] { lDataSource, aLinksSource });
                } else if (aProperty.PropertyType.IsSubclassOf(typeof (CustomEFObject)) && aProperty.PropertyType.IsComplex()) {
                    // A complex sub-object is copied only when its property is writable or has a
                    // private setter. The target's existing instance is filled in place by the
                    // full ReadFrom, without aSkip.
                    if (aProperty.CanWrite
                        || aProperty.DeclaringType.GetProperty(aProperty.Name).GetAccessors(true)
                            .Any(
                                t => t.IsPrivate && t.ReturnType.Equals(typeof(void)))) {
                                    //Состовной объект с ReadOnly свойством
                        var lDataSource = lProperty.GetValue(aDataSource, null) as CustomEFObject;
                        //Определение свойства получателя.
                        var lMyComplex = aProperty.GetValue(this, null) as CustomEFObject;
                        lMyComplex.ReadFrom(lDataSource, aLinksSource);
                    }
                } else if (aProperty.Name.IndexOf('_') == 0 &&
                            aProperty.Name.IndexOf("Id") != (aProperty.Name.Length - 2) && aProperty.CanWrite) {
                                //Свойство является закрытым от внешне привязки.
                    if ((aProperty.CalculatedFrom() == null) && (aProperty.PropertyType.IsValueType || (aProperty.PropertyType == typeof(string))
                                                                || aProperty.PropertyType.IsSubclassOf(typeof (Nullable<>))))
                        aProperty.SetValue(this, lProperty.GetValue(aDataSource, null), null);
                }
            }
        }

        /// <summary>
        /// Copies every public property from aDataSource, and aSkip can veto any property by source
        /// object and name. Notifications are locked during the copy so the individual setters
        /// raise nothing. The lock is released in finally even when a step throws, but in that case
        /// the final notification is not raised.
        /// </summary>
        virtual public void ReadFrom(CustomEFObject aDataSource, ReadContext aLinksSource,
            Func<CustomEFObject, string, bool> aSkip = null) {
            var lProperties = GetType().GetProperties();
            LockNotifications();
            try {
                foreach (PropertyInfo lProperty in lProperties) {
                    if ((aSkip == null) || !aSkip(aDataSource, lProperty.Name))
                        ReadFrom(aDataSource, aLinksSource, lProperty, aSkip);
                }
            } finally {
                UnLockNotifications();
            }
            // An empty name still reaches the owner list's ItemChanged but skips the extra Error
            // notification.
            _PropertyChanged(string.Empty);
        }

        /// <summary>
        /// Visits every public property. The per-property return values are not checked, and this
        /// overload returns true.
        /// </summary>
        virtual protected bool InternalFillExportSequence(List<CustomEFObject> aList, CustomEFObject aBeforeObject,
            Func<int, bool> aProgress, Func<CustomEFObject, string, bool> aSkip) {
            PropertyInfo[] lProperties = GetType().GetProperties();
            foreach (PropertyInfo lProp in lProperties) {
                InternalFillExportSequence(lProp, aList, aBeforeObject, aProgress, aSkip);
            }
            return true;
        }

        /// <summary>
        /// Adds to aList the objects that one property leads to. NotMapped, interface-typed and
        /// skipped properties add nothing. A writable reference to a non-complex CustomEFObject is
        /// placed before this object, so referenced objects come earlier in the list. Owned
        /// collections and single children are loaded first when they expose LoadData, and each
        /// child is placed through a trace list.
        /// </summary>
        virtual protected bool InternalFillExportSequence(PropertyInfo aProp, List<CustomEFObject> aList,
            CustomEFObject aBeforeObject, Func<int, bool> aProgress, Func<CustomEFObject, string, bool> aSkip) {
            if (aProp.GetCustomAttributes(typeof (NotMappedAttribute), true).Count() > 0)
                    return true;
                if (aProp.PropertyType.IsInterface)
                    return true;
                if ((aSkip != null) && aSkip(this, aProp.Name))
                    return true;
                if (aProp.PropertyType.IsSubclassOfGeneric(typeof(EFList<,>)) ||
                    aProp.PropertyType.IsSubclassOfGeneric(typeof(EFSingleChild<,>))) {
                    //При экспорте колекции она заполняется всегда.
                    var lChildren = aProp.GetValue(this, null) as IEnumerable<CustomEFObject>;
                    MethodInfo lLoadData = lChildren.GetType().GetMethod("LoadData");
                    if (lLoadData != null)
                        lLoadData.Invoke(lChildren,  null);
                    // For each child, the trace is seeded with this object and then filled with
                    // the child and what it needs. Properties of objects already in aList are
                    // skipped, so only new objects are traced.
                    var lTrace = new List<CustomEFObject>();
                    foreach (CustomEFObject item in lChildren) {
                        lTrace.Add(this);
                        // Called with a null aBeforeObject, so the child is appended after this
                        // object and each of its references is inserted just before the object
                        // that refers to it. No progress is reported for the trace.
                        if (!item.FillExportSequence(lTrace,  null, null,
                            (o, p) => ((aSkip != null) && aSkip(o, p)) || aList.Contains(o)))
                            return false;
                        // Removing this object leaves in the trace the objects inserted ahead of
                        // the child, then the child, then the objects appended after it.
                        lTrace.Remove(this);
                        CustomEFObject lAfterObject = this;
                        // Trace entries before the child are inserted ahead of this object in
                        // aList. From the child on, entries go before the caller's aBeforeObject,
                        // which means they are appended when that object is null or not in aList.
                        // For a property marked ImportReplace the loop stops at the child, so
                        // neither the child nor the entries after it are added here.
                        foreach (CustomEFObject lTraceItem in lTrace) {
                            if ((lTraceItem == item) &&
                                aProp.GetCustomAttributes(typeof (ImportReplace), true).Any())
                                break;
                            if (lTraceItem == item)
                                lAfterObject = aBeforeObject;
                            // FillExportSequence returns at once for an object already in aList,
                            // so entries the trace shares with earlier work are not duplicated.
                            lTraceItem.FillExportSequence(aList, lAfterObject, null, aSkip);
                        }
                        lTrace.Clear();
                    }
                } else if (aProp.PropertyType.IsSubclassOf(typeof (CustomEFObject)) && aProp.CanWrite &&
                           !aProp.PropertyType.IsComplex()) {
                    var lReference = aProp.GetValue(this, null) as CustomEFObject;
                    // A false result comes only from the progress callback cancelling, and it is
                    // passed up unchanged.
                    if ((lReference != null) && !lReference.FillExportSequence(aList, this, aProgress, aSkip))
                        return false;
                }
                return true;
        }

        /// <summary>
        /// Adds this object to the export order, then its dependencies through
        /// InternalFillExportSequence. An object already in aList stays where it is and its
        /// properties are not visited again, which also ends cycles between references. The object
        /// is inserted directly before aBeforeObject when that is in the list, and is otherwise
        /// appended. Returns false only when aProgress asks to stop, and the objects added so far
        /// stay in aList.
        /// </summary>
        public bool FillExportSequence(List<CustomEFObject> aList, CustomEFObject aBeforeObject,
            Func<int, bool> aProgress, Func<CustomEFObject, string, bool> aSkip = null) {
            if (aList.IndexOf(this) != -1) //Заполнение уже не первый раз!!!
                return true;
            int lIndexBefore = aList.IndexOf(aBeforeObject);
            if (lIndexBefore == -1) {
                aList.Add(this);
            } else {
                aList.Insert(lIndexBefore, this);
            }
            //Оценка объема заполнения.
            CoreContext.objectsToExport++;
            // The estimate uses integer division and approaches 50 without reaching it: 50 objects
            // give 5000 / 200 = 25, and 100 objects give 10000 / 300 = 33.
            if ((aProgress != null) && !aProgress(CoreContext.objectsToExport * 100 / (CoreContext.objectsToExport * 2 + 100)))
                return false;
            return InternalFillExportSequence(aList, aBeforeObject, aProgress, aSkip);
        }

        /// <summary>
        /// Writes this object's properties as child elements of aElement, one element per property,
        /// named after it. NotMapped and interface-typed properties are skipped. With aChilds
        /// false, collections are written only when marked ImportReplace. Every collection item is
        /// written with aChilds true, so an item's whole subtree is written.
        /// </summary>
        public void Write(XmlElement aElement, bool aChilds) {
            var lProps = GetType().GetProperties();
            foreach (PropertyInfo lProp in lProps) {
                if (lProp.GetCustomAttributes(typeof (NotMappedAttribute), true).Count() > 0)
                    continue;
                if (lProp.PropertyType.IsInterface)
                    continue;
                //Write simple properties;
                if (lProp.CanWrite && (lProp.PropertyType.IsValueType || (lProp.PropertyType == typeof(string))
                                       || lProp.PropertyType.IsSubclassOf(typeof (Nullable<>)))) {
                    // A null value produces no element, so on reading the property keeps whatever
                    // the new instance holds.
                    var lValue = lProp.GetValue(this, null);
                    if (lValue != null) { //Если данное не является базовым типом, то сохранение в XML не выполняется, поэтому тест на null
                        var lPropertyElement = aElement.OwnerDocument.CreateElement(lProp.Name);
                        aElement.AppendChild(lPropertyElement);
                        if (lProp.PropertyType == typeof(double))
                            lPropertyElement.InnerText = XmlConvert.ToString((double)lValue);
                        else if (lProp.PropertyType == typeof(double?))
                            lPropertyElement.InnerText = XmlConvert.ToString(((double?)lValue).Value);
                        else if ((lProp.PropertyType == typeof(DateTime)) || (lProp.PropertyType == typeof(DateTime?)))
                            //С разделителями XmlConvert выполняет преобразование, неверное при вызове методов.
                            lPropertyElement.InnerText = ((DateTime)lValue).ToString(CultureInfo.InvariantCulture);
                        else if ((lProp.PropertyType == typeof(TimeSpan)) || (lProp.PropertyType == typeof(TimeSpan?)))
                            lPropertyElement.InnerText = ((TimeSpan)lValue).ToString(string.Empty, CultureInfo.InvariantCulture);
                        else lPropertyElement.InnerText = lValue.ToString();
                    }
                }
                // A byte array is neither a value type nor a string, so it gets its own branch and
                // is stored as Base64.
                if (lProp.CanWrite && lProp.PropertyType.Equals(typeof(byte[])) && lProp.GetValue(this, null) != null) {
                    var lPropertyElement = aElement.OwnerDocument.CreateElement(lProp.Name);
                    aElement.AppendChild(lPropertyElement);
                    lPropertyElement.InnerText = Convert.ToBase64String(lProp.GetValue(this, null) as byte[]);
                }
                //Save complex properties
                if (lProp.PropertyType.IsSubclassOf(typeof(CustomEFObject)) && lProp.PropertyType.IsComplex()) {
                    // A complex sub-object gets its own element holding its properties. Its
                    // collections are written only when marked ImportReplace, because aChilds is
                    // false.
                    var lComplex = lProp.GetValue(this, null) as CustomEFObject;
                    var lPropertyElement = aElement.OwnerDocument.CreateElement(lProp.Name);
                    aElement.AppendChild(lPropertyElement);
                    lComplex.Write(lPropertyElement, false);
                }
                if ((lProp.PropertyType.IsSubclassOfGeneric(typeof(EFList<,>)) ||
                    lProp.PropertyType.IsSubclassOfGeneric(typeof(EFSingleChild<,>))) &&
                    //Сохранить только подчиненные свойства, либо те, что могут быть дополнены в EFSingleChild.
                    (aChilds || ((lProp.GetCustomAttributes(typeof (ImportReplace), true).Length > 0)))) {
                        //Save collections properties
                        var lCollEle = aElement.OwnerDocument.CreateElement(lProp.Name);
                        aElement.AppendChild(lCollEle);
                        var lData = lProp.GetValue(this, null) as IEnumerable<CustomEFObject>;
                        foreach (CustomEFObject lColItem in lData) {
                            // Each item element is named after the item's runtime type and carries
                            // the assembly-qualified type name in an Assembly attribute, which the
                            // static Read uses to recreate the right derived type.
                            var lColItemElement = aElement.OwnerDocument.CreateElement(lColItem.GetType().Name);
                            //Сохранить тип объекта, тк для объекта свойства объявлен абстрактный класс базового объекта.
                            var lAssemblyAttribute = aElement.OwnerDocument.CreateAttribute("Assembly");
                            lAssemblyAttribute.Value = lColItem.GetType().AssemblyQualifiedName;
                            lColItemElement.Attributes.Append(lAssemblyAttribute);
                            lCollEle.AppendChild(lColItemElement);
                            //Collection item can contain other childs
                            lColItem.Write(lColItemElement, true);
                        }
                }
            }
        }

        /// <summary>
        /// Fills this existing instance from an element written by Write. Id is read first and
        /// Match is called on the import context before any other property is set, so matching sees
        /// only the Id. Elements with no matching public property are ignored, and properties
        /// without an element keep their current values.
        /// </summary>
        public void Read(XmlElement aElement) {
            var lNodeId = aElement.SelectSingleNode("Id");
            if (lNodeId != null) Id = long.Parse(lNodeId.InnerText);
            if (importContext != null) importContext.Match(this, null); //Для вновь создаваемых объектов для импорта.
            foreach (XmlElement lNode in aElement.ChildNodes) {
                if (lNode!= lNodeId) {
                    PropertyInfo lProp = GetType().GetProperty(lNode.Name);
                    if (lProp == null) continue;
                    //Read complex props
                    if (lProp.PropertyType.IsSubclassOf(typeof(CustomEFObject))) {
                        // CustomEFObject properties are read into the instance the property
                        // already holds. Nothing is created, and a null value skips the element.
                        CustomEFObject lIntoObj = lProp.GetValue(this, null) as CustomEFObject;
                        if (lIntoObj != null)
                            lIntoObj.Read(lNode);
                        continue;
                    }
                    // An unparsable long? leaves the property unchanged instead of throwing.
                    if (lProp.PropertyType.Equals(typeof(long?))) {
                        long lVal;
                        if (long.TryParse(lNode.InnerText, out lVal))
                            lProp.SetValue(this, lVal, null);
                        continue;
                    }
                    //Бага в парсинге XMLConvert. при импорте записей со значением свойств равным 
                    //максимально возможному |ystem.Double, тип теряеться.
                    if (lProp.PropertyType.Equals(typeof(double)) && lNode.InnerText.Equals("1.79769313486232E+308")) {
                        lProp.SetValue(this, double.MaxValue, null);
                        continue;
                    }
                    // Other doubles parse with XmlConvert, matching Write; culture-specific text
                    // such as "1,5" throws a FormatException.
                    if (lProp.PropertyType.Equals(typeof(double))) {
                        lProp.SetValue(this, XmlConvert.ToDouble(lNode.InnerText), null);
                        continue;
                    }
                    // An empty element leaves a nullable double, DateTime or TimeSpan unchanged
                    // rather than setting it to null.
                    if (lProp.PropertyType.Equals(typeof(double?))) {
                        if (!string.IsNullOrEmpty(lNode.InnerText))
                            lProp.SetValue(this, XmlConvert.ToDouble(lNode.InnerText), null);
                        continue;
                    }
                    if (lProp.PropertyType.Equals(typeof(DateTime)) || lProp.PropertyType.Equals(typeof(DateTime?))) {
                        if (!string.IsNullOrEmpty(lNode.InnerText))
                            lProp.SetValue(this, DateTime.Parse(lNode.InnerText, CultureInfo.InvariantCulture), null);
                        continue;
                    }
                    if (lProp.PropertyType.Equals(typeof(TimeSpan)) || lProp.PropertyType.Equals(typeof(TimeSpan?))) {
                        if (!string.IsNullOrEmpty(lNode.InnerText))
                            lProp.SetValue(this, TimeSpan.Parse(lNode.InnerText, CultureInfo.InvariantCulture), null);
                        continue;
                    }
                    // Enums parse by name or number, case-sensitively; an unknown name throws.
                    if (lProp.PropertyType.IsEnum) {
                        lProp.SetValue(this, Enum.Parse(lProp.PropertyType, lNode.InnerText), null);
                        continue;
                    }
                    if (lProp.PropertyType.Equals(typeof(TimeSpan))) {
                        TimeSpan lVal;
                        if (TimeSpan.TryParse(lNode.InnerText, out lVal))
                            lProp.SetValue(this, lVal, null);
                        continue;
                    }
                    if (lProp.PropertyType.Equals(typeof(byte[]))) {
                        lProp.SetValue(this, Convert.FromBase64String(lNode.InnerText), null);
                        continue;
                    }
                    if (lProp.PropertyType.IsSubclassOfGeneric(typeof(EFList<,>)) ||
                        lProp.PropertyType.IsSubclassOfGeneric(typeof(EFSingleChild<,>))) {
                            //Read collections props
                        foreach (XmlElement lItemNode in lNode.ChildNodes) {
                            // Each item is built by the static Read, using this object's import
                            // context and the type named in the item's Assembly attribute; the
                            // returned object is not used here.
                            Read(lItemNode, importContext);
                        }
                        continue;
                    }
                    //Read simple props
                    try {
                        // A long element containing ':' is taken as a TimeSpan and stored as its
                        // ticks, e.g. "00:00:01" becomes 10000000. Everything else goes through
                        // Convert.ChangeType, which uses the current culture.
                        if ((lProp.PropertyType == typeof(long)) && lNode.InnerText.Contains(':')) {
                            lProp.SetValue(this, Convert.ChangeType(TimeSpan.Parse(lNode.InnerText).Ticks, lProp.PropertyType),
                                null);
                        } else
                            lProp.SetValue(this, Convert.ChangeType(lNode.InnerText, lProp.PropertyType), null);
                    } catch (Exception e) {
                        throw e;
                    }
                }
            }
        }

        /// <summary>
        /// Creates an object from an item element written by Write. The Assembly attribute must
        /// name a concrete CustomEFObject type, otherwise an InvalidOperationException is thrown.
        /// The type needs a public parameterless constructor for Activator.CreateInstance. The
        /// import context is set while Read(XmlElement) runs and cleared after it returns.
        /// </summary>
        public static CustomEFObject Read(XmlElement aFrom, ImportContext aContext) {
            string lTypeName = aFrom.GetAttribute("Assembly");
            // Type.GetType returns null for a name it cannot resolve, and the check below turns
            // that into the exception.
            Type lType = Type.GetType(lTypeName);
            if ((lType == null) || lType.IsAbstract || !typeof(CustomEFObject).IsAssignableFrom(lType))
                throw new InvalidOperationException(
                    string.Format("Type \"{0}\" is not a data object type.", lTypeName));
            CustomEFObject lResult = Activator.CreateInstance(lType) as CustomEFObject;
            lResult.importContext = aContext;
            lResult.Read(aFrom);
            lResult.importContext = null;
            return lResult;
        }

        /// <summary>
        /// Default matching rule for import: the candidate must have exactly the same runtime type,
        /// so a derived type never matches its base.
        /// </summary>
        virtual public bool AllowToMatch(CustomEFObject aApplicant, ImportContext aImportContext) {
            return GetType().Equals(aApplicant.GetType());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises a change notification unless notifications are locked. The owning list, if any,
        /// is told first through ItemChanged, except for SkipItemChanged arguments; then the
        /// PropertyChanged subscribers run. For a named property a second PropertyChanged for Error
        /// follows. It is wrapped in SkipItemChanged so bindings re-read the object error without
        /// the owner list being told again. An empty name does not raise the Error notification.
        /// </summary>
        virtual public void _PropertyChanged(PropertyChangedEventArgs aProperty) {
            if (!notificationsLocked) {
                if (!(aProperty is SkipItemChanged)) {
                    GetOwnerList()?.ItemChanged(this, aProperty);
                }
                PropertyChanged?.Invoke(this, aProperty);
                if (!string.IsNullOrEmpty(aProperty.PropertyName))
                    PropertyChanged?.Invoke(this, new SkipItemChanged(nameof(Error)));
            }
        }

        public void _PropertyChanged(string aName) {
            _PropertyChanged(new PropertyChangedEventArgs(aName));
        }

        /// <summary>
        /// A plain flag, not a counter. One UnLockNotifications ends the lock however many times
        /// LockNotifications was called, so nested locking is released at the innermost unlock.
        /// </summary>
        [NotMapped]
        [System.ComponentModel.Browsable(false)]
        public bool notificationsLocked {get; private set;}

        internal void LockNotifications() {
            notificationsLocked = true;
        }

        internal void UnLockNotifications() {
            notificationsLocked = false;
        }

        /// <summary>
        /// Refreshes bindings after data changed without going through setters, by raising
        /// notifications over this object's tree. With aRecursive, each item of an owned collection
        /// is refreshed before the list raises a Reset change, and an EFSingleChild has its first
        /// item refreshed. Complex sub-objects with a private setter are refreshed in both modes.
        /// The final empty-name PropertyChanged is raised directly, bypassing _PropertyChanged, so
        /// it fires even while notifications are locked and the owner list is not told.
        /// </summary>
        public void NotifyThatPropertiesChanged(bool aRecursive) {
            foreach (PropertyInfo lProperty in GetType().GetProperties()) {
                                if (lProperty.PropertyType.IsInterface)
                /*Свойство объявлено через интерфейс*/ continue;
                                if (lProperty.PropertyType.IsSubclassOfGeneric(typeof (EFList<,>)) && !lProperty.DeclaringType.GetProperty(lProperty.Name).CanWrite
                    /*Свойство - коллекция реализована не в самом объекте*/ && aRecursive) {
                    // Items are refreshed before the list raises its Reset change with index -1.
                    IList lList = lProperty.GetValue(this, null) as IList;
                    for (int i = 0; i < lList.Count; i++) {
                        (lList[i] as CustomEFObject).NotifyThatPropertiesChanged(aRecursive);
                    }
                    //Уведомить об изменении коллекции.
                    lList.GetType().GetMethod("OnListChanged")
                        .Invoke(lList,
                            new object[] {
                                ListChangedType.Reset, -1
                            });
                } else if (!lProperty.PropertyType.IsSubclassOfGeneric(typeof(EFLink<,>))) {
                    if (lProperty.PropertyType.IsSubclassOfGeneric(typeof(EFSingleChild<,>))) {
                        //Одно уникально подчененное свойство
                        if (aRecursive) {
                            var lSingleChild = lProperty.GetValue(this, null);
                            // An empty EFSingleChild is skipped; only the element at index 0 is
                            // refreshed.
                            if ((lSingleChild as IList).Count > 0) {
                                (((lSingleChild as IList)[0]) as CustomEFObject).NotifyThatPropertiesChanged(aRecursive);
                            }
                        }
                    } else if (!lProperty.PropertyType.IsSubclassOfGeneric(typeof(EFOneToOne<,>))
                                && lProperty.PropertyType.IsSubclassOf(typeof(CustomEFObject)))
                            /* не является свойством для связи преобразования */ {
                        if (lProperty.GetAccessors(true)
                            .Any(
                                t => t.IsPrivate && t.ReturnType.Equals(typeof(void)))) {
                                    //Только составные объекты с ReadOnly свойством
                            CustomEFObject lItem = lProperty.GetValue(this, null) as CustomEFObject;
                            if (lItem != null)
                                lItem.NotifyThatPropertiesChanged(aRecursive);
                        }   
                    }
                }
            }
            //Уведомить о замене контента.
            PropertyChanged?.Invoke(this, new SkipItemChanged(string.Empty));
        }

        /// <summary>
        /// Shows the value of a public Name property when the type has one and its value is not
        /// null, otherwise the type's display name.
        /// </summary>
        public override string ToString() {
            PropertyInfo lPropName = GetType().GetProperty("Name");
            if (lPropName != null) {
                var lVal = lPropName.GetValue(this, null);
                if (lVal != null)
                    return lVal.ToString();
            }
            return GetType().GetDisplayName();
        }
        
        /// <summary>
        /// Clears one property using the same categories as ReadFrom. Owned collections are emptied
        /// through DeleteAll, links get a null Entity and complex sub-objects are reset
        /// recursively. Writable underscore-prefixed value or string properties whose first "Id" is
        /// not at the end get a default. Other properties, including names without the underscore,
        /// are left alone.
        /// </summary>
        private void Reset(PropertyInfo aProperty) {
            if (aProperty.PropertyType.IsInterface)
                /*Свойство объявлено через интерфейс*/ return;
            if (aProperty.PropertyType.IsSubclassOfGeneric(typeof (EFList<,>)) && !aProperty.DeclaringType.GetProperty(aProperty.Name).CanWrite
                    /*Свойство - коллекция реализована не в самом объекте*/) {
                var lList = aProperty.GetValue(this, null);
                lList.GetType().GetMethod("DeleteAll").Invoke(lList,  new object[0]);
            } else if (aProperty.PropertyType.IsSubclassOfGeneric(typeof(EFLink<,>))) {
                //Установить ссылку в null
                var lMyLink = aProperty.GetValue(this, null);
                // The link object itself stays; only its Entity is set to null.
                lMyLink.GetType().GetProperty("Entity").SetValue(lMyLink, null, null);
            } else if (aProperty.PropertyType.IsSubclassOf(typeof (CustomEFObject)) && aProperty.PropertyType.IsComplex() && (
                //Составной тип с ReadOnly свойством
                aProperty.CanWrite
                || aProperty.DeclaringType.GetProperty(aProperty.Name).GetAccessors(true)
                            .Any(
                                t => t.IsPrivate && t.ReturnType.Equals(typeof(void))))) {
                var lComplex = aProperty.GetValue(this, null) as CustomEFObject;
                // The parameterless Reset clears every property of the sub-object and raises the
                // sub-object's own empty-name notification.
                lComplex.Reset();
            } else if (aProperty.Name.IndexOf('_') == 0 && aProperty.Name.IndexOf("Id") != (aProperty.Name.Length - 2)) {
                //Закрытое от внешнего доступа свойство
                //Установить свойство в null
                if (aProperty.CanWrite && (aProperty.PropertyType.IsValueType || (aProperty.PropertyType == typeof(string))
                                           || aProperty.PropertyType.IsSubclassOf(typeof (Nullable<>)))) {
                    // Value types get their default through Activator.CreateInstance, e.g. 0.0 for
                    // a double and false for a bool, while a Nullable value type yields null.
                    // Strings become empty, not null.
                    object value = null;
                    if (aProperty.PropertyType.IsValueType)
                        value = Activator.CreateInstance(aProperty.PropertyType);
                    else if (aProperty.PropertyType == typeof(string))
                        value = string.Empty;
                    aProperty.SetValue(this, value, null);
                }
            }
        }

        /// <summary>
        /// Clears every property except the ones named, which must match exactly, then raises one
        /// empty-name notification. Notifications are not locked here, so setters that notify still
        /// do. Passing no names resets every property that Reset(PropertyInfo) handles.
        /// </summary>
        public void Reset(params string[] aExceptOf) {
            foreach (PropertyInfo lProperty in GetType().GetProperties()) {
                if (!aExceptOf.Contains(lProperty.Name))
                    Reset(lProperty);
            }
            _PropertyChanged(string.Empty);
        }

        /// <summary>
        /// Subscribes this object to a complex sub-object's changes, so a change inside the
        /// sub-object is raised again here under the name of the property that holds it. The same
        /// instance is returned, so the call can sit in an initializer.
        /// </summary>
        protected T InitializeComplex<T>(T aEntity) where T : CustomEFObject {
            aEntity.PropertyChanged += ComplexTypeChanged;
            return aEntity;
        }

        private void ComplexTypeChanged(object sender, PropertyChangedEventArgs e) {
            // The property is found by exact type and reference equality with the sender. If two
            // properties hold the same instance the first one wins, and if none holds it any more
            // nothing is raised.
            PropertyInfo lProperty = GetType().GetProperties().FirstOrDefault(t => t.PropertyType.Equals(sender.GetType()) && t.GetValue(this, null) == sender);
            if (lProperty != null)
                _PropertyChanged(lProperty.Name);
        }

        [NotMapped]
        [System.ComponentModel.Browsable(false)]
        public static bool ValidatingByContext {get; internal set;}

        /// <summary>
        /// Lets an owner validate a child. The base passes the child's context further up the
        /// ownership chain unchanged. An override can add results to aFailedChecks, and both Error
        /// and the indexer call this on the owner.
        /// </summary>
        virtual public void ValidateChild(ValidationContext aValidationContext, IList<ValidationResult> aFailedChecks) {
            var lOwner = GetOwner();
            if (lOwner != null) {
                lOwner.ValidateChild(aValidationContext, aFailedChecks);
            }
        }

        /// <summary>
        /// Returns an empty array in the base; the reflection loops in this class call
        /// GetType().GetProperties(), not this method.
        /// </summary>
        virtual public PropertyInfo[] GetProperties() {
            return new PropertyInfo[0];
        }

        /// <summary>
        /// Finds the owner through the first public property whose type derives from
        /// EFOwnership&lt;,&gt;, reading that value's Owner property by reflection. Returns null
        /// when there is no such property, when its value is null, or when Owner is not a
        /// CustomEFObject.
        /// </summary>
        virtual public CustomEFObject GetOwner() {
            PropertyInfo lProperty = GetType().GetProperties().FirstOrDefault(t => t.PropertyType.IsSubclassOfGeneric(typeof (EFOwnership<,>)));
            if (lProperty == null)
                return null;
            object lValue = lProperty.GetValue(this, null);
            if (lValue == null)
                return null;
            return lValue.GetType().GetProperty("Owner").GetValue(lValue, null) as CustomEFObject;
        }

        /// <summary>
        /// Same lookup as GetOwner, reading the List property instead; _PropertyChanged uses it to
        /// tell the owning list about item changes.
        /// </summary>
        virtual public IEFList GetOwnerList() {
            PropertyInfo lProperty = GetType().GetProperties().FirstOrDefault(t => t.PropertyType.IsSubclassOfGeneric(typeof(EFOwnership<,>)));
            if (lProperty == null)
                return null;
            object lValue = lProperty.GetValue(this, null);
            if (lValue == null)
                return null;
            return lValue.GetType().GetProperty("List").GetValue(lValue, null) as IEFList;
        }
        
        virtual protected internal void OnDeleting() { }
    }
}
