// Stand-in for the launcher server's API: a static answer served by python3 -m http.server.
{
    "players": 128,
    "version": "1.0.1",
    "changelog": "<p>Versão 1.0.1</p><p>- Novo evento de inverno<br>- Correções de rotas &amp; ginásios</p>\\n- Melhorias no launcher",
    "news": [
        {
            "titulo": "Evento de Inverno",
            "imagem": "http://127.0.0.1:8080/noticia.png",
            "conteudo": "<p>Capture os lendários de gelo <b>até domingo</b>!</p>"
        },
        {
            "titulo": "Torneio da Guilda",
            "imagem": "",
            "conteudo": "Inscrições abertas no <a href=\"#\">Discord</a>."
        }
    ]
}
