using System.Collections.Generic;

namespace Fendetro.Reporter.Data.Models
{
    /// <summary>
    /// The LMS answers every list request in this shape.
    /// </summary>
    public class ListResponse<T>
    {
        public ListData<T> data { get; set; } = new ListData<T>();
    }

    public class ListData<T>
    {
        public List<T> items { get; set; } = new List<T>();
        public bool has_more_data { get; set; }
    }
}
