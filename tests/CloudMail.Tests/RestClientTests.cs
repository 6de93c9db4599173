using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rest;
using Rest.Configuration;
using Xunit;

namespace CloudMail.Tests
{
    public class RestClientTests
    {
        private sealed class Configuration : IRestClientConfiguration, IHttpClientConfiguration, IRetryPolicyConfiguration
        {
            public string Uri { get; set; }
            public string Username { get; set; } = "ann";
            public string Password { get; set; } = "secret";
            public IAuthentication Authentication { get; } = new BasicAuthentication();
            public IContentSerializer ContentSerializer { get; } = new JsonContentSerializer();
            public IQueryTranslator QueryTranslator { get; } = new UnderscoreQueryTranslator();
            public IHttpClientConfiguration HttpClient => this;
            public IRetryPolicyConfiguration RetryPolicy { get; set; }
            public TimeSpan Timeout => TimeSpan.FromSeconds(20);
            public int ConnectionLimit => 4;
            public TimeSpan ConnectionMaxIdleTime => TimeSpan.Zero;
            public IEnumerable<IHttpRequestListener> HttpRequestListeners => new IHttpRequestListener[0];
            public IEnumerable<IHttpResponseListener> HttpResponseListeners => new IHttpResponseListener[0];
            public int MaxRetryCount { get; set; } = 3;
            public TimeSpan RetryInterval => TimeSpan.FromMilliseconds(10);
            public TimeSpan RetryIncrement => TimeSpan.FromMilliseconds(10);
        }

        public class Person
        {
            public int Id { get; set; }
            public string FirstName { get; set; }
        }

        private static Configuration For(LocalHttpServer server) => new Configuration { Uri = server.Uri + "api" };

        [Fact]
        public async Task FindsSavesUpdatesAndDeletesAgainstAService()
        {
            using (var server = new LocalHttpServer((request, response) =>
            {
                if (request.Method == "POST") { response.StatusCode = 201; response.AddHeader("Location", "/api/people/42"); return ""; }
                if (request.Method == "GET") return "[{\"id\":7,\"firstName\":\"Ann\"}]";
                if (request.Path.EndsWith("/404")) { response.StatusCode = 404; return ""; }
                response.StatusCode = 204; return "";
            }))
            {
                var client = new RestClient(For(server));
                var found = await client.FindAsync<List<Person>>("people", new { FirstName = "Ann", PageSize = 2 }, CancellationToken.None);
                var id = await client.SaveAsync("people", new Person { FirstName = "Bób" }, CancellationToken.None);
                await client.UpdateAsync("people", id, new Person { Id = id, FirstName = "Rob" }, CancellationToken.None);
                await client.DeleteAsync("people", id, CancellationToken.None);
                await Assert.ThrowsAsync<NotFoundException>(() => client.DeleteAsync("people", 404, CancellationToken.None));

                Assert.Equal("Ann", found.Single().FirstName);
                Assert.Equal(42, id);
                var r = server.Requests;
                Assert.Equal("/api/people", r[0].Path);
                Assert.Equal("first_name=Ann&page_size=2", r[0].Query);
                Assert.Equal("{\"id\":0,\"firstName\":\"Bób\"}", r[1].Body);
                Assert.Equal(Encoding.UTF8.GetByteCount(r[1].Body).ToString(), r[1].Headers["Content-Length"]);
                Assert.Equal("PUT /api/people/42 {\"id\":42,\"firstName\":\"Rob\"}", $"{r[2].Method} {r[2].Path} {r[2].Body}");
                Assert.Equal("DELETE /api/people/42", $"{r[3].Method} {r[3].Path}");
                Assert.All(r, x => Assert.Equal("Basic YW5uOnNlY3JldA==", x.Headers["Authorization"]));
            }
        }

        [Fact]
        public async Task RetriesAnUnavailableServiceAsThePolicySays()
        {
            var calls = 0;
            using (var server = new LocalHttpServer((request, response) =>
            {
                if (++calls < 3) { response.StatusCode = 503; return ""; }
                return "{\"id\":1,\"firstName\":\"Ann\"}";
            }))
            {
                var configuration = For(server);
                configuration.RetryPolicy = configuration;
                var person = await new RestClient(configuration).FindAsync<Person>("people/1", null, CancellationToken.None);
                Assert.Equal("Ann", person.FirstName);
                Assert.Equal(3, calls);

                calls = -10;
                configuration.MaxRetryCount = 2;
                await Assert.ThrowsAsync<ServiceUnavailableException>(() => new RestClient(configuration).FindAsync<Person>("people/1", null, CancellationToken.None));
                Assert.Equal(-7, calls);
            }
        }

        [Fact]
        public async Task RetryConditionDecidesWhichFailuresAreRepeated()
        {
            var policy = new RetryPolicy(new Configuration());
            var attempts = 0;
            await Assert.ThrowsAsync<BadRequestException>(() => policy.ExecuteAsync(() => { attempts++; throw new BadRequestException("no"); }, null, CancellationToken.None));
            Assert.Equal(1, attempts);

            attempts = 0;
            await Assert.ThrowsAsync<BadRequestException>(() => new RetryPolicy(new Configuration()).ExecuteAsync(() => { attempts++; throw new BadRequestException("no"); }, p => p.LastException is BadRequestException, CancellationToken.None));
            Assert.Equal(4, attempts);

            attempts = 0;
            var result = await new RetryPolicy<int>(new Configuration()).ExecuteAsync(() => ++attempts < 2 ? throw new InternalServerException("down") : Task.FromResult(attempts), null, CancellationToken.None);
            Assert.Equal(2, result);
        }

        [Fact]
        public void TranslatesNestedQueriesWithEscaping()
        {
            var translator = new UnderscoreQueryTranslator();
            var query = new
            {
                CreatedOn = new DateTime(2024, 5, 6, 7, 8, 9),
                Filter = new { LastName = "a:b|c" },
                Ids = new[] { 1, 2 },
                Sort = new Dictionary<string, object> { { "FirstName", "asc" } },
                Missing = (string)null
            };
            Assert.Equal("created_on=2024-05-06T07%3a08%3a09&filter=last_name:a%5c%3ab%5c%7cc&ids=1,2&sort=first_name:asc", translator.Translate(query));
        }

        [Fact]
        public async Task MapsStatusCodesToExceptions()
        {
            using (var server = new LocalHttpServer((request, response) =>
            {
                response.StatusCode = int.Parse(request.Path.Split('/').Last());
                return response.StatusCode == 400 ? "{\"message\":\"Name is missing\",\"errors\":[{\"propertyName\":\"person.firstName\",\"message\":\"required\"}]}" : "";
            }))
            {
                var client = new RestClient(For(server));
                Task Get(int code) => client.SendAsync<object>("GET", "status/" + code, null, null, CancellationToken.None);
                var bad = await Assert.ThrowsAsync<BadRequestException>(() => Get(400));
                Assert.Equal("Name is missing", bad.Message);
                Assert.Equal("Person.FirstName", bad.Errors.Single().PropertyName);
                await Assert.ThrowsAsync<UnauthorizedException>(() => Get(401));
                await Assert.ThrowsAsync<ForbiddenException>(() => Get(403));
                await Assert.ThrowsAsync<InternalServerException>(() => Get(500));
                await Assert.ThrowsAsync<ServiceUnavailableException>(() => Get(503));
                var other = await Assert.ThrowsAsync<RestClientException>(() => Get(409));
                Assert.Equal("Unhandled error has occurred", other.Message);
            }
        }

        [Fact]
        public void ReadsTheRestSectionOfAppConfig()
        {
            var configuration = new RestClient().Configuration;
            Assert.Equal("http://localhost/api", configuration.Uri);
            Assert.IsType<BasicAuthentication>(configuration.Authentication);
            Assert.IsType<JsonContentSerializer>(configuration.ContentSerializer);
            Assert.Equal(TimeSpan.FromSeconds(30), configuration.HttpClient.Timeout);
            Assert.Equal(5, configuration.RetryPolicy.MaxRetryCount);
            Assert.Equal(TimeSpan.FromSeconds(2), configuration.RetryPolicy.RetryInterval);
            Assert.Throws<RestClientConfigurationException>(() => new RestClient("Missing"));
        }
    }
}
