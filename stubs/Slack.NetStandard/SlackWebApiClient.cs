// Stand-in for the Slack.NetStandard library, which no package registry serves. The program only declares a
// field of this type and never calls it, so the type has no members.
namespace Slack.NetStandard
{
    public class SlackWebApiClient
    {
    }
}
