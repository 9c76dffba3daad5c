// Stand-in for the TL types of the WTelegramClient library (not served by NuGet here): only the
// types and members that BraleTro uses, filled by the local Telegram of Client.cs.
using System;
using System.Collections.Generic;

namespace TL
{
    public class User
    {
        public long id;
        public string first_name;
        public string last_name;
        public string username;
        public string phone;
        public bool bot;

        public long ID => id;
        public bool IsBot => bot;
        public override string ToString() => $"{first_name} {last_name}".Trim();
    }

    public abstract class ChatBase
    {
        public long id;
        public string title;

        public long ID => id;
        public string Title => title;
        public override string ToString() => title;
    }

    /// <summary>A broadcast channel (IsChannel) or a supergroup.</summary>
    public class Channel : ChatBase
    {
        public long access_hash;
        /// <summary>
        /// IsChannel is set directly here, while in the library it is computed from the channel's
        /// broadcast flag.
        /// </summary>
        public bool IsChannel { get; init; }
    }

    /// <summary>A basic group.</summary>
    public class Chat : ChatBase
    {
    }

    public class Messages_Dialogs
    {
        public Dictionary<long, ChatBase> chats;
        public Dictionary<long, User> users;
    }

    /// <summary>
    /// This type is concrete here, while in the library it is abstract and calls return one of its
    /// subclasses.
    /// </summary>
    public class Messages_MessagesBase
    {
        public MessageBase[] Messages;
    }

    public class UpdatesBase
    {
        public Update[] UpdateList;
        public Dictionary<long, ChatBase> Chats;
        public Dictionary<long, User> Users;
    }

    public abstract class Update
    {
    }

    public class UpdateNewMessage : Update
    {
        public MessageBase message;
    }

    public class UpdateNewChannelMessage : Update
    {
        public MessageBase message;
    }

    public abstract class MessageBase
    {
        public Peer Peer { get; init; }
        public MessageReplyHeader ReplyTo { get; init; }
    }

    public class Message : MessageBase
    {
        public int id;
        public DateTime date;
        public string message;
        public Peer From { get; init; }
    }

    public class MessageReplyHeader
    {
        public int reply_to_msg_id;
    }

    public abstract class Peer
    {
        public abstract long ID { get; }
    }

    public class PeerUser : Peer
    {
        public long user_id;
        public override long ID => user_id;
    }

    public class PeerChannel : Peer
    {
        public long channel_id;
        public override long ID => channel_id;
    }

    public class PeerChat : Peer
    {
        public long chat_id;
        public override long ID => chat_id;
    }

    public class InputMessageID
    {
        public int id;
    }

    public class InputChannel
    {
        public long channel_id;
        public long access_hash;

        public InputChannel(long channel_id, long access_hash)
        {
            this.channel_id = channel_id;
            this.access_hash = access_hash;
        }
    }
}
