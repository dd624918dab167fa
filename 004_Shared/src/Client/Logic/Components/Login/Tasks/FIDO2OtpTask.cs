/*
 * Holds the state of a push-style OTP wait: the awaited task plus cancel and result flags. The
 * FIDO2 type adds no members.
 */
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Tasks
{
    public class FIDO2OtpTask : PushOtpTask
    {
        public FIDO2OtpTask() : base()
        {
        }
    }

    public class PushOtpTask
    {
        public Task Task { get; set; }
        public bool Canceled;
        public bool HasResult;

        public PushOtpTask()
        {
        }
    }
}
