/*
 * Shared base for reply types: a success flag, error text, a decimal Limit, a Ray string and an
 * optional two-way sync flag.
 */
namespace QuataTra.Client
{
    public abstract class APIBase
    {
        public bool Status { get; set; }
        public string Error { get; set; }
        public decimal Limit { get; set; }
        public string Ray { get; set; }
        public bool? Two_Way_Sync { get; set; }
    }
}
