/*
 * Checks that Newtonsoft.Json turns a sample launcher API response into LauncherData, nested news
 * items included, and that a response without news still gives an empty list.
 */
using Newtonsoft.Json;
using Xunit;

namespace TalreVio.Tests
{
    public class LauncherDataTests
    {
        [Fact]
        public void RespostaDaApiPreencheLauncherData()
        {
            // Lowercase keys like players and titulo bind to Players and Titulo because Newtonsoft
            // matches names case-insensitively by default.
            string resposta = @"{
                ""players"": 42,
                ""version"": ""1.2.0"",
                ""changelog"": ""<p>Nova rota</p>"",
                ""news"": [
                    { ""titulo"": ""Evento"", ""imagem"": ""http://127.0.0.1:8080/noticia.png"", ""conteudo"": ""<b>Hoje</b>"" },
                    { ""titulo"": ""Torneio"", ""imagem"": """", ""conteudo"": ""Inscrições abertas"" }
                ]
            }";

            var data = JsonConvert.DeserializeObject<LauncherData>(resposta);

            Assert.Equal(42, data.Players);
            Assert.Equal("1.2.0", data.Version);
            Assert.Equal("<p>Nova rota</p>", data.Changelog);
            Assert.Equal(2, data.News.Count);
            Assert.Equal("Evento", data.News[0].Titulo);
            Assert.Equal("http://127.0.0.1:8080/noticia.png", data.News[0].Imagem);
            Assert.Equal("<b>Hoje</b>", data.News[0].Conteudo);
            Assert.Equal("Inscrições abertas", data.News[1].Conteudo);

            // With no news key, Assert.Empty fails on null, so LauncherData must create News
            // itself.
            var semNoticias = JsonConvert.DeserializeObject<LauncherData>(@"{ ""players"": 0, ""version"": ""1.0"" }");
            Assert.Empty(semNoticias.News);
        }
    }
}
