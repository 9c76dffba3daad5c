// Stand-in for the WTelegramClient library and the Telegram servers behind it, which can't be had
// here. It serves one local Telegram from the JSON world file that the environment variable
// TELEGRAM_STANDIN names, and delivers each line appended to "<world file>.inbox" as a new message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TL;

namespace WTelegram
{
    public class Client : IDisposable
    {
        private readonly string _worldPath;
        private readonly string _sessionPathname;
        private readonly World _world;
        private readonly Dictionary<long, ChatBase> _chats = new();
        private readonly Dictionary<long, User> _users = new();
        // As on Telegram, channels and supergroups number their messages each on their own, while
        // basic groups and private chats share one numbering. Every store is guarded by _messages.
        private readonly Dictionary<int, Message> _messages = new();
        private readonly Dictionary<long, Dictionary<int, Message>> _channelMessages = new();
        private string _step = "phone";
        private CancellationTokenSource _inboxWatch;

        public event Func<UpdatesBase, Task> OnUpdates;

        public User User { get; private set; }

        /// <summary>
        /// The stub ignores apiId and apiHash, which the real client sends to Telegram to identify
        /// the app; here sessionPathname only names the file that LoggedIn writes the phone into
        /// and Auth_LogOut empties.
        /// </summary>
        public Client(int apiId, string apiHash, string sessionPathname)
        {
            _worldPath = Environment.GetEnvironmentVariable("TELEGRAM_STANDIN")
                ?? throw new InvalidOperationException("TELEGRAM_STANDIN does not name a world file");
            _sessionPathname = sessionPathname;
            _world = JsonConvert.DeserializeObject<World>(File.ReadAllText(_worldPath));
            _world.account.user.phone = _world.account.phone;
            _users[_world.account.user.id] = _world.account.user;
            foreach (var user in _world.users)
            {
                _users[user.id] = user;
            }
            foreach (var chat in _world.chats)
            {
                _chats[chat.id] = chat.kind == "group"
                    ? new Chat { id = chat.id, title = chat.title }
                    : new Channel { id = chat.id, title = chat.title, access_hash = AccessHash(chat.id), IsChannel = chat.kind == "channel" };
            }
        }

        /// <summary>
        /// Takes the phone, then the code, then the two-step password where the account has one.
        /// Returns what it needs next, or null once logged in.
        /// </summary>
        public Task<string> Login(string loginInfo)
        {
            var account = _world.account;
            switch (_step)
            {
                case "phone":
                    if (Digits(loginInfo) != Digits(account.phone))
                        throw new Exception("PHONE_NUMBER_INVALID");
                    if (File.Exists(_sessionPathname) && File.ReadAllText(_sessionPathname) == account.phone)
                        return LoggedIn();
                    _step = "code";
                    return Task.FromResult("verification_code");
                case "code":
                    if (loginInfo != account.code)
                        throw new Exception("PHONE_CODE_INVALID");
                    if (string.IsNullOrEmpty(account.password))
                        return LoggedIn();
                    _step = "password";
                    return Task.FromResult("password");
                case "password":
                    if (loginInfo != account.password)
                        throw new Exception("PASSWORD_HASH_INVALID");
                    return LoggedIn();
                default:
                    return Task.FromResult<string>(null);
            }
        }

        public Task Auth_LogOut()
        {
            EnsureLoggedIn();
            _inboxWatch.Cancel();
            User = null;
            _step = "phone";
            File.WriteAllText(_sessionPathname, "");
            return Task.CompletedTask;
        }

        public void Dispose() => _inboxWatch?.Cancel();

        public Task<Messages_Dialogs> Messages_GetAllDialogs()
        {
            EnsureLoggedIn();
            return Task.FromResult(new Messages_Dialogs { chats = new(_chats), users = new(_users) });
        }

        public Task<Messages_MessagesBase> Messages_GetMessages(InputMessageID[] id) =>
            Task.FromResult(Kept(_messages, id));

        public Task<Messages_MessagesBase> Channels_GetMessages(InputChannel channel, InputMessageID[] id)
        {
            if (!_chats.TryGetValue(channel.channel_id, out var chat) || chat is not Channel found || found.access_hash != channel.access_hash)
                throw new Exception("CHANNEL_INVALID");
            lock (_messages)
            {
                return Task.FromResult(Kept(_channelMessages.GetValueOrDefault(channel.channel_id) ?? new(), id));
            }
        }

        private Messages_MessagesBase Kept(Dictionary<int, Message> store, InputMessageID[] ids)
        {
            EnsureLoggedIn();
            lock (_messages)
            {
                return new Messages_MessagesBase { Messages = ids.Where(i => store.ContainsKey(i.id)).Select(i => (MessageBase)store[i.id]).ToArray() };
            }
        }

        private Task<string> LoggedIn()
        {
            _step = "done";
            User = _world.account.user;
            // The session file here holds just the phone in plain text, which the phone step
            // compares so it can skip the code; the real client keeps encrypted session data
            // there.
            File.WriteAllText(_sessionPathname, _world.account.phone);
            _inboxWatch = new CancellationTokenSource();
            _ = WatchInbox(_inboxWatch.Token);
            return Task.FromResult<string>(null);
        }

        private void EnsureLoggedIn()
        {
            if (User == null)
                throw new Exception("AUTH_KEY_UNREGISTERED");
        }

        /// <summary>Reads the whole lines appended to the inbox since the login, one message each.</summary>
        private async Task WatchInbox(CancellationToken token)
        {
            var inbox = _worldPath + ".inbox";
            long offset = File.Exists(inbox) ? new FileInfo(inbox).Length : 0;
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(100, token).ContinueWith(_ => { });
                if (token.IsCancellationRequested || !File.Exists(inbox))
                    continue;
                byte[] added;
                using (var stream = new FileStream(inbox, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (stream.Length <= offset)
                        continue;
                    stream.Position = offset;
                    added = new byte[stream.Length - offset];
                    stream.ReadExactly(added);
                }
                var end = Array.LastIndexOf(added, (byte)'\n');
                if (end < 0)
                    continue;
                offset += end + 1;
                foreach (var line in Encoding.UTF8.GetString(added, 0, end).Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)))
                {
                    try
                    {
                        await Deliver(JObject.Parse(line));
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"Telegram stand-in: inbox line skipped ({ex.Message}): {line}");
                    }
                }
            }
        }

        private async Task Deliver(JObject item)
        {
            var chatId = (long)item["chat"];
            var from = (long?)item["from"];
            var replyTo = (int?)item["reply_to"];
            _chats.TryGetValue(chatId, out var chat);
            if (chat == null && !_users.ContainsKey(chatId))
                throw new InvalidOperationException($"no chat or user {chatId} in the world");
            Message message;
            lock (_messages)
            {
                if (chat is Channel && !_channelMessages.ContainsKey(chatId))
                    _channelMessages[chatId] = new();
                var store = chat is Channel ? _channelMessages[chatId] : _messages;
                message = new Message
                {
                    id = store.Count + 1,
                    date = DateTime.UtcNow,
                    message = (string)item["text"],
                    Peer = chat switch
                    {
                        Channel => new PeerChannel { channel_id = chatId },
                        Chat => new PeerChat { chat_id = chatId },
                        _ => new PeerUser { user_id = chatId }
                    },
                    From = from == null ? null : new PeerUser { user_id = from.Value },
                    ReplyTo = replyTo == null ? null : new MessageReplyHeader { reply_to_msg_id = replyTo.Value }
                };
                store[message.id] = message;
            }
            var updates = new UpdatesBase
            {
                UpdateList = new Update[] { chat is Channel ? new UpdateNewChannelMessage { message = message } : new UpdateNewMessage { message = message } },
                Chats = _chats.Where(c => c.Key == chatId).ToDictionary(c => c.Key, c => c.Value),
                Users = _users.Where(u => u.Key == chatId || u.Key == from).ToDictionary(u => u.Key, u => u.Value)
            };
            if (OnUpdates != null)
                await OnUpdates(updates);
        }

        private static string Digits(string phone) => new(phone.Where(char.IsDigit).ToArray());

        /// <summary>
        /// Access hashes are computed from the channel id here (for example, id 1 gives 7919 +
        /// 104729 = 112648), while Telegram's servers issue them; Channels_GetMessages rejects a
        /// hash that does not match.
        /// </summary>
        private static long AccessHash(long channelId) => channelId * 7919 + 104729;

        private class World
        {
            public Account account { get; set; }
            public List<WorldChat> chats { get; set; } = new();
            public List<User> users { get; set; } = new();
        }

        private class Account
        {
            public string phone { get; set; }
            public string code { get; set; }
            public string password { get; set; }
            public User user { get; set; }
        }

        private class WorldChat
        {
            public long id { get; set; }
            public string title { get; set; }
            public string kind { get; set; }
        }
    }
}
