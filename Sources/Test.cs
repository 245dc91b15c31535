    /*
     * Abstract wrapper declaring value-bound data properties, a link, a read-only child list, and
     * two flags that read metadata about StringProperty.
     */
    using Sydaza.ObnoDex;

    public abstract class Test : ObnoDexObject
    {
        /// <summary>
        /// Binding IsNull rather than Value stops DataPropertyEmitter and EnumPropertyEmitter from
        /// claiming this bool property.
        /// </summary>
        [ObnoDexProperty("StringProperty", ObnoDexPropertyBinding.IsNull)]
        public abstract bool StringPropertyIsNull { get; }

        [ObnoDexProperty("StringProperty", ObnoDexPropertyBinding.PresentInMetadata)]
        public abstract bool StringPropertyPresentInMetadata { get; }

        public abstract string StringProperty { get; set; }

        public abstract int? NullableIntProperty { get; set; }

        public abstract bool? NullableBooleanProperty { get; set; }

        public abstract double? NullableDoubleProperty { get; set; }

        public abstract decimal? NullableDecimalProperty { get; set; }

        public abstract System.DateTime? NullableDateTimeProperty { get; set; }

        public abstract byte[] BinaryProperty { get; set; }

        public abstract Test LinkProperty { get; set; }

        /// <summary>
        /// Getter only, because ChildListPropertyEmitter rejects a setter.
        /// </summary>
        public abstract ObnoDexChildList<Test> ChildListProperty { get; }
    }
