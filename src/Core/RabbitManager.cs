/*
 * Opens one RabbitMQ connection from ConfigManager settings and creates three channels on it: one
 * for reading sync messages, and one each for publishing to the integration and log-puller queues.
 * The constructor keeps retrying the connection until one is returned. It then declares the shared
 * exchange and binds each channel's queue with its routing key, and finally creates an event
 * consumer on the read channel; this class makes no consume call itself. Publish sends UTF-8 text
 * to the shared exchange, and CloseRabbitConnection closes the connection.
 */
using System;
using System.Text;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace SyncAzureCloud.Core
{
    internal class RabbitManager
    {
        /// <summary>
        /// Supplies both the logger and every MQ_ setting that this class reads.
        /// </summary>
        private ConfigManager cm;
        public IModel readChannelSyncAzure;
        public IModel publishChannelIntegration;
        public IModel publishChannelLogPuller;

        private IConnection connection;
        public EventingBasicConsumer consumerSyncAzureCloud;

        public RabbitManager(ConfigManager cm)
        {
            this.cm = cm;

            cm.logger.log("INFO", "Open Rabbit Connection", 0);

            // Only BrokerUnreachableException makes RabbitConfigConnection return null, and the
            // loop then retries at once with no delay. Any other failure throws and ends
            // construction.
            while (connection == null)
            {
                connection = RabbitConfigConnection();
            }

            // All three channels share the single connection, so closing it ends all of them.
            readChannelSyncAzure = connection.CreateModel();
            publishChannelIntegration = connection.CreateModel();
            publishChannelLogPuller = connection.CreateModel();

            RabbitConfigChannel(this.readChannelSyncAzure, this.cm.MQ_EXCHANGE_NAME, this.cm.MQ_SYNCAZURECLOUD_QUEUE_NAME, this.cm.MQ_SYNCAZURECLOUD_ROUTING_KEY);
            RabbitConfigChannel(this.publishChannelIntegration, this.cm.MQ_EXCHANGE_NAME, this.cm.MQ_INTEGRATION_QUEUE_NAME, this.cm.MQ_INTEGRATION_ROUTING_KEY);
            RabbitConfigChannel(this.publishChannelLogPuller, this.cm.MQ_EXCHANGE_NAME, this.cm.MQ_LOGPULLER_QUEUE_NAME, this.cm.MQ_LOGPULLER_ROUTING_KEY);

            // The consumer is tied to the read channel, so deliveries it receives must be
            // acknowledged on readChannelSyncAzure.
            consumerSyncAzureCloud = new EventingBasicConsumer(readChannelSyncAzure);
        }

        /// <summary>
        /// Connection to RabbitMQ server
        /// </summary>
        public IConnection RabbitConfigConnection()
        {
            cm.logger.log("DEBUG", "RabbitConfigConnection start", 0);

            try
            {
                ConnectionFactory factory = new ConnectionFactory();
                // The auth type is compared exactly and case-sensitively. With any value other
                // than LOCAL or REMOTE, the factory keeps the library defaults and connects with
                // those.
                if (cm.MQ_AUTH_TYPE == "LOCAL")
                {
                    factory.UserName = cm.MQ_USERNAME;
                    factory.Password = cm.MQ_PASSWORD;
                    factory.VirtualHost = cm.MQ_VIRTUALHOST;
                    factory.HostName = cm.MQ_HOSTNAME;
                    // A non-numeric port makes int.Parse throw; the general catch turns this into
                    // an exception that stops the constructor's retry loop.
                    factory.Port = int.Parse(cm.MQ_PORT);
                }
                else if(cm.MQ_AUTH_TYPE == "REMOTE")
                {
                    // In REMOTE mode, the username and password are escaped into the URI, so
                    // reserved URI characters in them stay part of them.
                    factory.Uri = new Uri("amqps://" + Uri.EscapeDataString(this.cm.MQ_USERNAME) + ":" + Uri.EscapeDataString(this.cm.MQ_PASSWORD) + "@" + this.cm.MQ_HOSTNAME + ":" + cm.MQ_PORT + "/");
                }
                
                // In REMOTE mode, MQ_VIRTUALHOST is not used; the URI carries only credentials,
                // host and port.
                var connection = factory.CreateConnection();
                cm.logger.log("DEBUG", "RabbitMQ CONNECTION initialized", 0);
                return connection;
            }
            catch (RabbitMQ.Client.Exceptions.BrokerUnreachableException e)
            {
                cm.logger.log("ERROR", "RabbitMQ connection BrokerUnreachableException: " + e, 0);
                return null;
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "RabbitMQ connection config : " + e, 0);
                // The rethrown exception has no message or inner exception, so the cause is
                // visible only in the log entry above.
                throw new Exception();
            }
        }

        /// <summary>
        /// Config channels to RabbitMQ server
        /// </summary>
        private void RabbitConfigChannel(IModel channel, string exchangeName, string queueName, string routingKey)
        {
            cm.logger.log("DEBUG", "RabbitConfigChannel start -> exchange: " +
                                    exchangeName + ", queue: " + queueName + ", routingKey: " + routingKey, 0);
            try
            {
                // With a direct exchange, a message reaches a queue only when its routing key
                // equals the binding key exactly.
                channel.ExchangeDeclare(exchangeName, "direct");
                // Declares the queue as non-durable, non-exclusive and not auto-deleted, with no
                // extra arguments.
                channel.QueueDeclare(queueName, false, false, false, null);
                channel.QueueBind(queueName, exchangeName, routingKey, null);
                cm.logger.log("DEBUG", "RabbitMQ CHANNEL initialized", 0);
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "RabbitMQ channel config : " + e, 0);
                throw new Exception();
            }
        }

        /// <summary>
        /// Publish messages to RabbitMQ server
        /// </summary>
        public void Publish(string message, string routingKey, IModel channel)
        {
            byte[] body = Encoding.UTF8.GetBytes(message);
            // The message is sent with no basic properties. The routingKey must equal one of the
            // bound keys for the message to reach a queue.
            channel.BasicPublish(cm.MQ_EXCHANGE_NAME, routingKey, null, body);
        }

        /// <summary>
        /// Close connection to RabbitMQ server
        /// </summary>
        public void CloseRabbitConnection()
        {
            try
            {
                // Errors are logged and not rethrown, so shutdown can continue even if closing
                // fails.
                connection.Close();
                cm.logger.log("DEBUG", "RabbitMQ connection Close", 0);
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "RabbitMQ close reader: " + e, 0);
            }
        }
    }
}
