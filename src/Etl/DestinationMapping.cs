/*
 * Pairs a destination field name with a function that converts an object value.
 */
namespace VallaLio.Business.Etl.Domain.Etl
{
    using System;

    public class DestinationMapping
    {
        #region Attributes

        public string Field     { get; set; }

        public Func<object, object> Transform   { get; set; }

        #endregion
    }
}
