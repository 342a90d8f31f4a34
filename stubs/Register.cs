// Stand-in for the product's licence register, which is not part of this library. It holds no
// licence: AppCode is always 0, so only the rally reports are listed and built by ReportFactory.
namespace SelnoRa.Reports
{
    internal static class Register
    {
        public static int AppCode
        {
            get { return 0; }
        }
    }
}
