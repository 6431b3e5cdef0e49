/*
 * Runs a game launcher window. On start it loops background music, rotates slogans on a timer and
 * checks the server for updates without blocking the window. That check reads a JSON summary from
 * the API: player count, version, changelog and news for an auto-advancing carousel. It compares
 * the version with version.txt in the game folder, then either downloads and swaps in a fresh
 * client or finishes at once. Every path ends in Finalizar, which enables the two play buttons. A
 * play button starts an executable from the game folder and closes the launcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json;

namespace TalreVio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The API and zip URLs are built by plain concatenation, so the base taken from
        /// LAUNCHER_SERVER or the default must end with a slash.
        /// </summary>
        private static readonly string _servidorUrl = Environment.GetEnvironmentVariable("LAUNCHER_SERVER") ?? "https://launcher-server.example/";
        private readonly string _apiUrl = _servidorUrl + "launcher_api.php";
        private readonly string _zipUrl = _servidorUrl + "clientelaucher/client.zip";
        /// <summary>
        /// The whole folder is deleted and replaced on every update, so anything else stored inside
        /// it is lost.
        /// </summary>
        private readonly string _gameFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PKB");
        private readonly string _versionFile;

        private List<NoticiaItem> _listaDeNoticias = new List<NoticiaItem>();
        /// <summary>
        /// Position of the news item on screen; next and previous wrap around from it.
        /// </summary>
        private int _indexAtual = 0;
        private DispatcherTimer _timerNoticias;
        private DispatcherTimer _timerFrases;

        private MediaPlayer _musicPlayer = new MediaPlayer();
        private bool _isMuted = false;

        private readonly string[] _pokemonQuotes = {
            "Prepare-se para batalhas épicas!",
            "Capture todos os lendários!",
            "Convide seus amigos para a guilda!",
            "Explore o mapa e descubra segredos..."
        };

        public MainWindow()
        {
            InitializeComponent();
            _versionFile = Path.Combine(_gameFolder, "version.txt");
            // InitTimers must create _timerNoticias before the update check can start it.
            InitMusic();
            InitTimers();
            // The returned task is not awaited, so the constructor returns at the first network
            // await and the rest resumes on the UI thread.
            IniciarLauncherAsync();
        }

        /// <summary>
        /// Fetches the launcher summary, fills the UI, and decides whether the client must be
        /// downloaded; a timeout after 15 seconds or any HTTP or JSON error lands in the catch
        /// block.
        /// </summary>
        private async Task IniciarLauncherAsync()
        {
            try
            {
                TxtStatus.Text = "VERIFICANDO ATUALIZAÇÕES...";
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(15);
                    var response = await client.GetStringAsync(_apiUrl);
                    var data = JsonConvert.DeserializeObject<LauncherData>(response);

                    // A body that deserializes to null updates nothing and never calls Finalizar.
                    if (data != null)
                    {
                        TxtOnline.Text = $"{data.Players} ONLINE";
                        TxtVersao.Text = "Versão Atual: " + data.Version;

                        string changelogRaw = data.Changelog ?? "";
                        // Literal backslash-n sequences become real line breaks after the HTML is
                        // stripped, so "A\\nB" shows as two lines.
                        TxtChangelog.Text = LimparHtml(changelogRaw).Replace("\\n", "\n");

                        _listaDeNoticias = data.News ?? new List<NoticiaItem>();
                        if (_listaDeNoticias.Count > 0)
                        {
                            ExibirNoticia(0);
                            _timerNoticias.Start();
                        }

                        // A missing version file counts as "0", so a fresh install always
                        // downloads.
                        string localV = File.Exists(_versionFile) ? File.ReadAllText(_versionFile).Trim() : "0";
                        bool gameExists = File.Exists(Path.Combine(_gameFolder, "EllevelBrasil DX.exe"));

                        // Any textual difference triggers a download, not only a newer number:
                        // "1.0" against "1.00" also downloads.
                        if (data.Version != localV || !gameExists)
                        {
                            await BaixarEExtrairClient(data.Version);
                        }
                        else
                        {
                            Finalizar("CLIENTE ATUALIZADO E PRONTO!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Finalizar("ERRO AO CONECTAR: " + ex.Message);
                if (File.Exists(Path.Combine(_gameFolder, "EllevelBrasil DX.exe")))
                {
                    BtnJogarDX.IsEnabled = true;
                    BtnJogarGL.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Break and paragraph tags become line breaks, other tags are removed, and entities are
        /// decoded. Example: "&lt;p&gt;Oi &amp;amp; tchau&lt;/p&gt;&lt;br&gt;" becomes "Oi &amp;
        /// tchau\n\n\n", then trims to "Oi &amp; tchau".
        /// </summary>
        private string LimparHtml(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;

            // Only these exact lowercase spellings produce breaks; "<BR>" is removed by the
            // generic tag pattern and leaves no newline.
            string output = input.Replace("<br>", "\n").Replace("<br/>", "\n").Replace("<br />", "\n")
                                 .Replace("<p>", "").Replace("</p>", "\n\n");
            output = Regex.Replace(output, "<.*?>", string.Empty);
            // Decoding runs after tag removal, so an encoded "&lt;b&gt;" survives as the visible
            // text "<b>".
            output = WebUtility.HtmlDecode(output);
            // Removes whitespace-only runs at line starts, collapsing stacks of blank lines; Trim
            // then strips the ends.
            output = Regex.Replace(output, @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline).Trim();
            return output;
        }

        /// <summary>
        /// Expects an index already wrapped into range by the caller; it returns quietly for an
        /// empty list.
        /// </summary>
        private void ExibirNoticia(int index)
        {
            if (_listaDeNoticias.Count == 0) return;
            _indexAtual = index;
            var item = _listaDeNoticias[_indexAtual];
            TxtTituloNoticia.Text = WebUtility.HtmlDecode(item.Titulo);
            TxtCorpoNoticia.Text = LimparHtml(item.Conteudo);

            // The old image is cleared first, so an item without an image, or with a bad one,
            // never shows the previous picture.
            ImgNoticia.Source = null;
            if (!string.IsNullOrEmpty(item.Imagem))
            {
                // A relative or malformed address makes the Uri constructor throw; the error is
                // ignored and no image is shown.
                try { ImgNoticia.Source = new BitmapImage(new Uri(item.Imagem)); } catch { }
            }

            // FindResource throws if "FadeInAnimation" is not defined in the window's resources.
            var fadeIn = (System.Windows.Media.Animation.Storyboard)FindResource("FadeInAnimation");
            fadeIn.Begin(ContainerNoticia);
        }

        /// <summary>
        /// Streams the zip to client_temp.zip beside the launcher while reporting progress,
        /// extracts it on a worker thread, swaps the game folder, then records the new version.
        /// </summary>
        private async Task BaixarEExtrairClient(string novaV)
        {
            try
            {
                TxtStatus.Text = "INICIANDO DOWNLOAD...";
                string zipPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client_temp.zip");

                using (var client = new HttpClient())
                {
                    using (var response = await client.GetAsync(_zipUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();
                        // Without a Content-Length header the value stays -1 and the bar and
                        // estimates are not updated during the download.
                        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                        using (var fileStream = new FileStream(zipPath, FileMode.Create))
                        {
                            using (var stream = await response.Content.ReadAsStreamAsync())
                            {
                                var buffer = new byte[8192];
                                long totalRead = 0;
                                int bytesRead;
                                var startTime = DateTime.Now;

                                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                                    totalRead += bytesRead;

                                    if (totalBytes != -1)
                                    {
                                        // Example: 25 MB of 100 MB read after 5 s gives 25%, 5
                                        // MB/s, and 75 MB / 5 MB/s = 15 s shown as "00:15". The
                                        // format has no hours field.
                                        double percent = (double)totalRead / totalBytes * 100;
                                        BarraCarregamento.Value = percent;

                                        var elapsed = DateTime.Now - startTime;
                                        if (elapsed.TotalSeconds > 0)
                                        {
                                            double speed = totalRead / elapsed.TotalSeconds;
                                            var remaining = TimeSpan.FromSeconds((totalBytes - totalRead) / speed);
                                            TxtStatus.Text = $"BAIXANDO: {percent:F1}% ({(speed / 1024 / 1024):F2} MB/s)";
                                            TxtEstimativa.Text = $"TEMPO: {remaining:mm\\:ss}";
                                        }
                                    }
                                }
                                // Closes the write handle so the extraction and the later delete
                                // can open the zip.
                                fileStream.Close();

                                TxtStatus.Text = "EXTRAINDO ARQUIVOS...";
                                TxtEstimativa.Text = "";
                                BarraCarregamento.IsIndeterminate = true;

                                // Extracting into a sibling "_temp" folder first means the old
                                // install is deleted only after the whole archive has unpacked.
                                await Task.Run(() =>
                                {
                                    string pastaTemp = _gameFolder + "_temp";
                                    if (Directory.Exists(pastaTemp)) Directory.Delete(pastaTemp, true);
                                    System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, pastaTemp);
                                    if (Directory.Exists(_gameFolder)) Directory.Delete(_gameFolder, true);
                                    Directory.Move(pastaTemp, _gameFolder);
                                });

                                // The version is written only after the swap, so a run that fails
                                // earlier leaves a mismatch and the next start downloads again.
                                File.WriteAllText(_versionFile, novaV);
                                if (File.Exists(zipPath)) File.Delete(zipPath);
                                Finalizar("ATUALIZAÇÃO CONCLUÍDA!");
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Finalizar("FALHA NA ATUALIZAÇÃO: " + ex.Message); }
        }

        /// <summary>
        /// Shared end state for success and failure: full determinate bar, cleared estimate, both
        /// play buttons enabled.
        /// </summary>
        private void Finalizar(string mensagem)
        {
            TxtStatus.Text = mensagem;
            BarraCarregamento.IsIndeterminate = false;
            BarraCarregamento.Value = 100;
            TxtEstimativa.Text = "";
            BtnJogarDX.IsEnabled = true;
            BtnJogarGL.IsEnabled = true;
        }

        /// <summary>
        /// Plays musica.mp3 from the launcher folder at 30% volume and restarts it on MediaEnded to
        /// loop; a missing file means silence, and errors are swallowed.
        /// </summary>
        private void InitMusic()
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "musica.mp3");
                if (File.Exists(path))
                {
                    _musicPlayer.Open(new Uri(path));
                    _musicPlayer.MediaEnded += (s, e) => { _musicPlayer.Position = TimeSpan.Zero; _musicPlayer.Play(); };
                    _musicPlayer.Volume = 0.3;
                    _musicPlayer.Play();
                }
            }
            catch { }
        }

        private void InitTimers()
        {
            _timerNoticias = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            // The null sender tells BtnProximo_Click this is a tick, so it leaves the running
            // timer alone.
            _timerNoticias.Tick += (s, e) => BtnProximo_Click(null, null);

            _timerFrases = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _timerFrases.Tick += (s, e) => {
                // The first slogan change happens only after the first six-second tick.
                Random r = new Random();
                TxtFrases.Text = _pokemonQuotes[r.Next(_pokemonQuotes.Length)];
            };
            _timerFrases.Start();
        }

        private void BtnMusica_Click(object s, RoutedEventArgs e)
        {
            _isMuted = !_isMuted;
            if (_isMuted) { _musicPlayer.Pause(); BtnMusica.Content = "🔇"; BtnMusica.Opacity = 0.5; }
            else { _musicPlayer.Play(); BtnMusica.Content = "🔊"; BtnMusica.Opacity = 1.0; }
        }

        /// <summary>
        /// Index 0 wraps to the last item. Stopping and restarting the timer gives the chosen item
        /// a full eight seconds.
        /// </summary>
        private void BtnAnterior_Click(object s, RoutedEventArgs e)
        {
            _timerNoticias.Stop();
            ExibirNoticia(_indexAtual == 0 ? _listaDeNoticias.Count - 1 : _indexAtual - 1);
            _timerNoticias.Start();
        }

        /// <summary>
        /// With 3 items, index 2 advances to (2 + 1) % 3 = 0. The timer restart applies only to
        /// real clicks, which have a non-null sender.
        /// </summary>
        private void BtnProximo_Click(object s, RoutedEventArgs e)
        {
            if (_listaDeNoticias.Count == 0) return;
            if (s != null) _timerNoticias.Stop();
            ExibirNoticia((_indexAtual + 1) % _listaDeNoticias.Count);
            if (s != null) _timerNoticias.Start();
        }

        private void BtnDX_Click(object s, RoutedEventArgs e) => AbrirJogo("EllevelBrasil DX.exe");
        private void BtnGL_Click(object s, RoutedEventArgs e) => AbrirJogo("EllevelBrasil GL.exe");

        /// <summary>
        /// Starts the executable with the game folder as its working directory, then closes the
        /// launcher. If the file is missing, an error box is shown and the launcher stays open.
        /// </summary>
        private void AbrirJogo(string exe)
        {
            string p = Path.Combine(_gameFolder, exe);
            if (File.Exists(p))
            {
                Process.Start(new ProcessStartInfo(p)
                {
                    WorkingDirectory = _gameFolder,
                    UseShellExecute = true
                });
                Application.Current.Shutdown();
            }
            else
                MessageBox.Show($"Arquivo '{exe}' não encontrado!\nVerifique se o antivírus não excluiu.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        private void BtnFechar_Click(object s, RoutedEventArgs e) => Application.Current.Shutdown();

        /// <summary>
        /// The URL comes from the clicked element's Tag and is opened through the shell's default
        /// handler; an empty Tag does nothing.
        /// </summary>
        private void BtnSocial_Click(object s, RoutedEventArgs e)
        {
            var url = (s as FrameworkElement)?.Tag?.ToString();
            if (!string.IsNullOrEmpty(url)) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Lets the borderless window be dragged from any area whose controls don't handle the
            // click.
            this.DragMove();
        }
    }

    /// <summary>
    /// The JSON shape returned by the API. An explicit null for "news" overrides the empty-list
    /// default, which is why the caller checks for null.
    /// </summary>
    public class LauncherData
    {
        [JsonProperty("players")] public int Players { get; set; }
        [JsonProperty("version")] public string Version { get; set; }
        [JsonProperty("news")] public List<NoticiaItem> News { get; set; } = new List<NoticiaItem>();
        [JsonProperty("changelog")] public string Changelog { get; set; }
    }

    /// <summary>
    /// One carousel entry. The title is only entity-decoded while the content gets the full HTML
    /// cleanup, and the image must be an absolute URI to load.
    /// </summary>
    public class NoticiaItem
    {
        [JsonProperty("titulo")] public string Titulo { get; set; }
        [JsonProperty("imagem")] public string Imagem { get; set; }
        [JsonProperty("conteudo")] public string Conteudo { get; set; }
    }
}
