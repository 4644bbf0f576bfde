/*
 * Drives the running service over its UDP protocol with BusClient sockets: subscribing with
 * RTMB_SET_READ, leaving with RTMB_REMOVE_READ, publishing with RTMB_SEND, and reading the event
 * log that logged packets produce. xUnit builds one ServiceHost and shares it among every test in
 * the class through IClassFixture, so each test keeps to its own channel numbers. Where a test
 * asserts that nothing arrived, it first calls Sync on the writer, so the service has handled
 * every earlier packet before Idle is read.
 */
using RTX64MessageBusManaged;
using Xunit;

namespace Rtx64MessageBus.Tests
{
    public class BusTests : IClassFixture<ServiceHost>
    {
        /// <summary>
        /// The single service instance that xUnit creates for this class and hands to each test's
        /// constructor.
        /// </summary>
        readonly ServiceHost _service;

        public BusTests(ServiceHost service)
        {
            _service = service;
        }

        [Fact]
        public void SubscribeRegistersSeveralChannelsForOnePort()
        {
            using (var reader = new BusClient(_service.Port))
            using (var writer = new BusClient(_service.Port))
            {
                // Channel 11 is subscribed twice. If that doubled delivery, the second Receive
                // would get another copy on 11 and the check for 12 would fail.
                reader.Send(RTMB_REQUESTED_OP.RTMB_SET_READ, 11);
                reader.Send(RTMB_REQUESTED_OP.RTMB_SET_READ, 12);
                reader.Send(RTMB_REQUESTED_OP.RTMB_SET_READ, 11);
                writer.Send(RTMB_REQUESTED_OP.RTMB_SEND, 11);
                writer.Send(RTMB_REQUESTED_OP.RTMB_SEND, 12);

                // Receive gives null after its five-second timeout, so ?. turns a missing packet
                // into a null channel and a plain assertion failure rather than an exception.
                Assert.Equal(11, reader.Receive()?.channel);
                Assert.Equal(12, reader.Receive()?.channel);
            }
        }

        [Fact]
        public void PublishReachesEverySubscriberOfTheChannelAndNoOther()
        {
            using (var first = new BusClient(_service.Port))
            using (var second = new BusClient(_service.Port))
            using (var other = new BusClient(_service.Port))
            using (var writer = new BusClient(_service.Port))
            {
                first.Send(RTMB_REQUESTED_OP.RTMB_SET_READ, 21);
                second.Send(RTMB_REQUESTED_OP.RTMB_SET_READ, 21);
                other.Send(RTMB_REQUESTED_OP.RTMB_SET_READ, 22);
                var message = new LicenseMessage { Message = "published" };
                // The LicenseMessage is marshalled into the first bytes of the packet's 2048-byte
                // message field, and the rest stays zero.
                writer.Send(RTMB_REQUESTED_OP.RTMB_SEND, 21, RTMB_MESSAGE_TYPE.LicensingTypeMessage, message);
                writer.Sync();

                foreach (var reader in new[] { first, second })
                {
                    var packet = reader.Receive();
                    Assert.Equal(RTMB_MESSAGE_TYPE.LicensingTypeMessage, packet.messageType);
                    Assert.Equal("published", MessageBusAPIs.ByteArrayToLicenseMessage(packet.message).Message);
                }
                // other subscribed only to 22, and writer subscribed only to its own Sync channel,
                // whose echo Sync already consumed. Any byte still waiting would be a wrong
                // delivery.
                Assert.True(other.Idle);
                Assert.True(writer.Idle);
            }
        }

        [Fact]
        public void UnsubscribeDropsThePortWithAllItsChannels()
        {
            using (var reader = new BusClient(_service.Port))
            using (var writer = new BusClient(_service.Port))
            {
                reader.Send(RTMB_REQUESTED_OP.RTMB_SET_READ, 31);
                reader.Send(RTMB_REQUESTED_OP.RTMB_SET_READ, 32);
                // The removal names only 31, yet the writer's packet on 32 must not arrive either.
                reader.Send(RTMB_REQUESTED_OP.RTMB_REMOVE_READ, 31);
                writer.Send(RTMB_REQUESTED_OP.RTMB_SEND, 31);
                writer.Send(RTMB_REQUESTED_OP.RTMB_SEND, 32);
                writer.Sync();

                Assert.True(reader.Idle);
            }
        }

        [Fact]
        public void LoggedPacketsAreWrittenToTheEventLogByType()
        {
            using (var writer = new BusClient(_service.Port))
            {
                // Icons 1, 2 and 3 are expected back as event types 4, 2 and 1 (information,
                // warning, error), in that order.
                for (var icon = 1; icon <= 3; icon++)
                    writer.Send(RTMB_REQUESTED_OP.RTMB_SEND, 41, RTMB_MESSAGE_TYPE.SystemNotification, new NotifyMessage { Title = "Title", Body = "icon " + icon, IconType = icon }, true);
                // Sent with the log flag left false, so it must not show up among the entries.
                writer.Send(RTMB_REQUESTED_OP.RTMB_SEND, 41, RTMB_MESSAGE_TYPE.SystemNotification, new NotifyMessage { Title = "Title", Body = "not logged" });
                writer.Send(RTMB_REQUESTED_OP.RTMB_SEND, 41, RTMB_MESSAGE_TYPE.LicensingTypeMessage, new LicenseMessage { Message = "licence type" }, true);
                writer.Send(RTMB_REQUESTED_OP.RTMB_SEND, 41, RTMB_MESSAGE_TYPE.PropertyChangedMessage, new PropertyChangedMessage { PropertyName = "Name", Value = "value" }, true);
                // This message and the Heartbeat below set the flag, yet they are absent from the
                // expected list, so their types must produce no entry.
                writer.Send(RTMB_REQUESTED_OP.RTMB_SEND, 41, RTMB_MESSAGE_TYPE.LicensingMessage, new LicenseMessage { Message = "licensing" }, true);
                writer.Send(RTMB_REQUESTED_OP.RTMB_SEND, 41, RTMB_MESSAGE_TYPE.Heartbeat, new LicenseMessage { Message = "heartbeat" }, true);
                writer.Sync();

                // The whole log is compared, not just part of it. This holds because no other test
                // in this class sets the log flag. Channel 41 has no subscriber, so logging does
                // not depend on delivery. Each entry's text is the message struct's ToString, for
                // example "Title: icon 1".
                Assert.Equal(new[]
                {
                    (4, "Title: icon 1"),
                    (2, "Title: icon 2"),
                    (1, "Title: icon 3"),
                    (4, "licence type"),
                    (4, "Name: value")
                }, _service.EventLogEntries());
            }
        }

        [Fact]
        public void HeartbeatReachesChannelZeroSubscribers()
        {
            using (var reader = new BusClient(_service.Port))
            {
                reader.Send(RTMB_REQUESTED_OP.RTMB_SET_READ, 0);

                // Waits up to 30 seconds because the heartbeat comes from the service by itself,
                // not in answer to any packet from this client.
                var packet = reader.Receive(30000);

                Assert.Equal(0, packet.channel);
                Assert.Equal(RTMB_MESSAGE_TYPE.Heartbeat, packet.messageType);
            }
        }
    }
}
