// The field of Campaign104HostProof that Campaign104Proof (PortApp.CampaignAudit104Run.cs) records when its own
// host side fails after the diagnostic already archived the failure evidence.
namespace AlbeTec
{
    public sealed partial class PortApp : UnityEngine.MonoBehaviour
    {
        private sealed partial class Campaign104HostProof
        {
            public string hostFinalError;
        }
    }
}
