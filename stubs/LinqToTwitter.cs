// Stand-in for linqtotwitter, which no registry serves here: StatusesData only names Status.
namespace LinqToTwitter
{
    public class Status
    {
    }
}
