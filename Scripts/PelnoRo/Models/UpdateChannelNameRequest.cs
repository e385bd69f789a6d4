/*
 * Request body carrying a new channel name.
 */
namespace PelnoRo.Models
{
    public class UpdateChannelNameRequest
    {
        public string channelName;
    }
}
