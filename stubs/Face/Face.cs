// Stand-in for the Face service client (Microsoft.Azure.CognitiveServices.Vision.Face) that FaceLog's
// CommsImport calls: person groups are held in memory for the run, per endpoint; creating one that
// exists fails as the service does ("already exists"); training finishes at once and reads Succeeded.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Azure.CognitiveServices.Vision.Face.Models;

namespace Microsoft.Azure.CognitiveServices.Vision.Face
{
    public class ApiKeyServiceClientCredentials
    {
        /// <summary>
        /// The subscription key is ignored in this stub; the real credentials send it as the
        /// Ocp-Apim-Subscription-Key header on each request.
        /// </summary>
        public ApiKeyServiceClientCredentials(string subscriptionKey)
        {
        }
    }

    public class FaceClient : IDisposable
    {
        public FaceClient(ApiKeyServiceClientCredentials credentials)
        {
            PersonGroup = new PersonGroupOperations(this);
        }

        public string Endpoint { get; set; }
        public PersonGroupOperations PersonGroup { get; }

        public void Dispose()
        {
        }
    }

    public class PersonGroupOperations
    {
        /// <summary>Endpoint and person group id to its training status.</summary>
        private static readonly Dictionary<(string, string), TrainingStatusType> s_groups = new Dictionary<(string, string), TrainingStatusType>();
        private readonly FaceClient m_client;

        internal PersonGroupOperations(FaceClient client)
        {
            m_client = client;
        }

        public Task CreateAsync(string personGroupId, string name)
        {
            lock (s_groups)
            {
                if (!s_groups.TryAdd((m_client.Endpoint, personGroupId), TrainingStatusType.Nonstarted))
                {
                    throw new APIErrorException("Person group '" + personGroupId + "' already exists.");
                }
            }
            return Task.CompletedTask;
        }

        public Task TrainAsync(string personGroupId)
        {
            lock (s_groups)
            {
                Find(personGroupId);
                // Training succeeds at once in this stub, whereas the real service trains in the
                // background, so its training status can read Running before Succeeded.
                s_groups[(m_client.Endpoint, personGroupId)] = TrainingStatusType.Succeeded;
            }
            return Task.CompletedTask;
        }

        public Task<TrainingStatus> GetTrainingStatusAsync(string personGroupId)
        {
            lock (s_groups)
            {
                return Task.FromResult(new TrainingStatus { Status = Find(personGroupId) });
            }
        }

        private TrainingStatusType Find(string personGroupId)
        {
            if (!s_groups.TryGetValue((m_client.Endpoint, personGroupId), out TrainingStatusType status))
            {
                throw new APIErrorException("Person group '" + personGroupId + "' is not found.");
            }
            return status;
        }
    }
}

namespace Microsoft.Azure.CognitiveServices.Vision.Face.Models
{
    public enum TrainingStatusType
    {
        Nonstarted,
        Running,
        Succeeded,
        Failed
    }

    public class TrainingStatus
    {
        public TrainingStatusType Status { get; set; }
    }

    public class APIError
    {
        public Error Error { get; set; }
    }

    public class Error
    {
        public string Message { get; set; }
    }

    public class APIErrorException : Exception
    {
        public APIErrorException(string message) : base(message)
        {
            Body = new APIError { Error = new Error { Message = message } };
        }

        public APIError Body { get; }
    }
}
