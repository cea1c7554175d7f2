using System;
using System.Collections.Generic;

namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents filtering parameters composed by a key and relevant value
    /// </summary>
    public abstract class CompositeFilter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CompositeFilter"/>.
        /// </summary>
        protected CompositeFilter()
        {
            // The dictionary is created here and its setter is private, so callers add entries to
            // it instead of replacing it and it is never null on a new filter.
            this.CustomFilters = new Dictionary<string, object>();
        }

        /// <summary>
        /// Gets or sets the number of items to be skipped. This is client-index and is used to take part of items by combining  <see cref="Take"/> property.
        /// </summary>
        /// <value>
        /// The skip.
        /// </value>
        public int? Skip { get; set; }

        /// <summary>
        /// Gets or sets the number of items to be taken. This is page size and is used to take part of items by combining  <see cref="Skip"/> property.
        /// </summary>
        /// <value>
        /// The take.
        /// </value>
        public int? Take { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether items should be sorted descending.
        /// </summary>
        /// <value>
        ///   <c>true</c> if descending; otherwise, <c>false</c>.
        /// </value>
        public bool SortDescending { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the start of the period from which comments will be requested. This value is inclusive
        /// </summary>
        /// <value>
        /// From date.
        /// </value>
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the end of the period from which comments will be requested. This value is not inclusive
        /// </summary>
        /// <value>
        /// To date.
        /// </value>
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Gets or sets the custom filters.
        /// </summary>
        /// <value>
        /// The custom filters.
        /// </value>
        public Dictionary<string, object> CustomFilters { get; private set; }
    }
}
