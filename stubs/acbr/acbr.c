/* Stand-in da biblioteca nativa ACBr PosPrinter (libACBrPosPrinter64.so) para a build Linux do agente.
 * Só as entradas que AcbrNative declara: abre a porta (TCP:host[:porta], USB = /dev/usb/lp0, ou um
 * arquivo/dispositivo), traduz as tags que o agente escreve para ESC/POS, converte UTF-8 para a página
 * de código do perfil (pc850, senão Latin-1), gaveta, corte, status por DLE EOT e lista de portas.
 * No Windows o agente usa a ACBrPosPrinter64.dll real. */
#include <errno.h>
#include <fcntl.h>
#include <glob.h>
#include <netdb.h>
#include <poll.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <unistd.h>

#define VERSAO "1.0.0-stub"
#define MAX_CFG 48

typedef struct {
    char chave[MAX_CFG][64];
    char valor[MAX_CFG][256];
    int n;
    int fd, tcp;
    char erro[512];
} Sessao;

typedef struct { unsigned char *dados; size_t n, cap; } Buffer;

/* pc850 para U+00A0..U+00FF */
static const unsigned char PC850[96] = {
    0xFF, 0xAD, 0xBD, 0x9C, 0xCF, 0xBE, 0xDD, 0xF5, 0xF9, 0xB8, 0xA6, 0xAE, 0xAA, 0xF0, 0xA9, 0xEE,
    0xF8, 0xF1, 0xFD, 0xFC, 0xEF, 0xE6, 0xF4, 0xFA, 0xF7, 0xFB, 0xA7, 0xAF, 0xAC, 0xAB, 0xF3, 0xA8,
    0xB7, 0xB5, 0xB6, 0xC7, 0x8E, 0x8F, 0x92, 0x80, 0xD4, 0x90, 0xD2, 0xD3, 0xDE, 0xD6, 0xD7, 0xD8,
    0xD1, 0xA5, 0xE3, 0xE0, 0xE2, 0xE5, 0x99, 0x9E, 0x9D, 0xEB, 0xE9, 0xEA, 0x9A, 0xED, 0xE8, 0xE1,
    0x85, 0xA0, 0x83, 0xC6, 0x84, 0x86, 0x91, 0x87, 0x8A, 0x82, 0x88, 0x89, 0x8D, 0xA1, 0x8C, 0x8B,
    0xD0, 0xA4, 0x95, 0xA2, 0x93, 0xE4, 0x94, 0xF6, 0x9B, 0x97, 0xA3, 0x96, 0x81, 0xEC, 0xE7, 0x98,
};

static const char *cfg_ler(Sessao *s, const char *chave, const char *padrao)
{
    for (int i = 0; i < s->n; i++)
        if (strcasecmp(s->chave[i], chave) == 0) return s->valor[i];
    return padrao;
}

static void cfg_gravar(Sessao *s, const char *chave, const char *valor)
{
    int i = 0;
    while (i < s->n && strcasecmp(s->chave[i], chave) != 0) i++;
    if (i == MAX_CFG) return;
    if (i == s->n) s->n++;
    snprintf(s->chave[i], sizeof s->chave[i], "%s", chave);
    snprintf(s->valor[i], sizeof s->valor[i], "%s", valor);
}

static int falha(Sessao *s, int codigo, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(s->erro, sizeof s->erro, fmt, ap);
    va_end(ap);
    return codigo;
}

/* Copia no máximo len-1 bytes e devolve em len o tamanho completo. */
static int copiar(const char *texto, char *buf, int *len)
{
    int n = (int)strlen(texto);
    if (buf && *len > 0) {
        int c = n < *len - 1 ? n : *len - 1;
        memcpy(buf, texto, c);
        buf[c] = 0;
    }
    *len = n;
    return 0;
}

static void anexar(Buffer *b, const void *dados, size_t n)
{
    if (b->n + n > b->cap) {
        b->cap = (b->n + n) * 2 + 64;
        b->dados = realloc(b->dados, b->cap);
    }
    memcpy(b->dados + b->n, dados, n);
    b->n += n;
}

static int escrever(Sessao *s, const void *dados, size_t n)
{
    if (s->fd < 0) return falha(s, -2, "Porta não está ativa.");
    for (size_t feito = 0; feito < n;) {
        ssize_t r = s->tcp ? send(s->fd, (const char *)dados + feito, n - feito, MSG_NOSIGNAL)
                           : write(s->fd, (const char *)dados + feito, n - feito);
        if (r < 0) return falha(s, -3, "Falha ao enviar à porta %s: %s", cfg_ler(s, "Porta", "USB"), strerror(errno));
        feito += r;
    }
    return 0;
}

int POS_Inicializar(void **handle, const char *arqConfig, const char *chaveCrypt)
{
    (void)chaveCrypt;
    Sessao *s = calloc(1, sizeof *s);
    s->fd = -1;
    FILE *f = arqConfig && *arqConfig ? fopen(arqConfig, "r") : NULL;
    if (f) {
        char linha[512];
        while (fgets(linha, sizeof linha, f)) {
            char *igual = strchr(linha, '=');
            if (!igual || linha[0] == '[') continue;
            *igual = 0;
            igual[1 + strcspn(igual + 1, "\r\n")] = 0;
            cfg_gravar(s, linha, igual + 1);
        }
        fclose(f);
    }
    *handle = s;
    return 0;
}

int POS_Desativar(void *handle)
{
    Sessao *s = handle;
    if (s->fd >= 0) close(s->fd);
    s->fd = -1;
    return 0;
}

int POS_Finalizar(void *handle)
{
    POS_Desativar(handle);
    free(handle);
    return 0;
}

int POS_Versao(void *handle, char *buf, int *len) { (void)handle; return copiar(VERSAO, buf, len); }

int POS_UltimoRetorno(void *handle, char *buf, int *len) { return copiar(((Sessao *)handle)->erro, buf, len); }

int POS_ConfigGravarValor(void *handle, const char *sessao, const char *chave, const char *valor)
{
    (void)sessao;
    cfg_gravar(handle, chave, valor);
    return 0;
}

int POS_Ativar(void *handle)
{
    Sessao *s = handle;
    const char *porta = cfg_ler(s, "Porta", "USB");
    POS_Desativar(s);
    s->tcp = strncasecmp(porta, "TCP:", 4) == 0;
    if (s->tcp) {
        char host[256];
        snprintf(host, sizeof host, "%s", porta + 4);
        char *dois = strrchr(host, ':');
        const char *servico = "9100";
        if (dois) { *dois = 0; servico = dois + 1; }
        struct addrinfo dicas = { .ai_socktype = SOCK_STREAM }, *end;
        int r = getaddrinfo(host, servico, &dicas, &end);
        if (r != 0) return falha(s, -10, "Não foi possível abrir a porta %s: %s", porta, gai_strerror(r));
        struct timeval limite = { .tv_sec = 10 };
        for (struct addrinfo *a = end; a && s->fd < 0; a = a->ai_next) {
            s->fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
            if (s->fd < 0) continue;
            setsockopt(s->fd, SOL_SOCKET, SO_SNDTIMEO, &limite, sizeof limite);
            if (connect(s->fd, a->ai_addr, a->ai_addrlen) != 0) { close(s->fd); s->fd = -1; }
        }
        freeaddrinfo(end);
    } else {
        const char *caminho = strcasecmp(porta, "USB") == 0 ? "/dev/usb/lp0" : porta;
        s->fd = open(caminho, O_WRONLY | O_CREAT | O_APPEND, 0644);
    }
    if (s->fd < 0) return falha(s, -10, "Não foi possível abrir a porta %s: %s", porta, strerror(errno));
    return 0;
}

/* Traduz as tags que o agente escreve; devolve quantos bytes da entrada consumiu (0: não é tag). */
static size_t traduzir_tag(Sessao *s, const char *p, Buffer *saida)
{
    static const struct { const char *tag, *esc; size_t n; } TAGS[] = {
        { "<ce>", "\x1b" "a\x01", 3 }, { "</ce>", "\x1b" "a\x00", 3 },
        { "<e>", "\x1b!\x20", 3 }, { "</e>", "\x1b!\x00", 3 },
        { "<c>", "\x1b!\x01", 3 }, { "</c>", "\x1b!\x00", 3 },
        { "</n>", "\n", 1 },
    };
    for (size_t i = 0; i < sizeof TAGS / sizeof TAGS[0]; i++)
        if (strncasecmp(p, TAGS[i].tag, strlen(TAGS[i].tag)) == 0) {
            anexar(saida, TAGS[i].esc, TAGS[i].n);
            return strlen(TAGS[i].tag);
        }
    int dupla = strncasecmp(p, "</linha_dupla>", 14) == 0;
    if (dupla || strncasecmp(p, "</linha_simples>", 16) == 0) {
        int colunas = atoi(cfg_ler(s, "ColunasFonteNormal", "48"));
        for (int i = 0; i < colunas; i++) anexar(saida, dupla ? "=" : "-", 1);
        anexar(saida, "\n", 1);
        return dupla ? 14 : 16;
    }
    return 0;
}

int POS_Imprimir(void *handle, const char *texto, int pulaLinha, int decodificarTags, int codificarPagina, int copias)
{
    Sessao *s = handle;
    Buffer saida = { 0 };
    int pc850 = strcasecmp(cfg_ler(s, "PaginaDeCodigo", "pc850"), "pc850") == 0;
    for (const unsigned char *p = (const unsigned char *)texto; *p;) {
        size_t n = decodificarTags && *p == '<' ? traduzir_tag(s, (const char *)p, &saida) : 0;
        if (n) { p += n; continue; }
        if (!codificarPagina || *p < 0x80) { anexar(&saida, p++, 1); continue; }
        /* UTF-8 → código Unicode → página do perfil */
        unsigned cp = *p, extra = cp >= 0xF0 ? 3 : cp >= 0xE0 ? 2 : cp >= 0xC0 ? 1 : 0;
        cp &= 0x3F >> extra;
        for (p++; extra && (*p & 0xC0) == 0x80; extra--) cp = cp << 6 | (*p++ & 0x3F);
        unsigned char b = pc850 ? (cp >= 0xA0 && cp <= 0xFF ? PC850[cp - 0xA0] : '?') : (cp <= 0xFF ? cp : '?');
        anexar(&saida, &b, 1);
    }
    if (pulaLinha) anexar(&saida, "\n", 1);
    int ret = 0;
    for (int i = 0; i < (copias < 1 ? 1 : copias) && ret == 0; i++)
        ret = escrever(s, saida.dados, saida.n);
    free(saida.dados);
    return ret;
}

int POS_AbrirGaveta(void *handle) { return escrever(handle, "\x1bp\x00\x19\xfa", 5); }

int POS_CortarPapel(void *handle, int parcial) { return escrever(handle, parcial ? "\x1dV\x01" : "\x1dV\x00", 3); }

/* Pergunta DLE EOT n; devolve o byte de resposta ou -1 sem resposta. */
static int perguntar(Sessao *s, int n, int tentativas)
{
    unsigned char cmd[3] = { 0x10, 0x04, (unsigned char)n }, resp;
    for (int t = 0; t < (tentativas < 1 ? 1 : tentativas); t++) {
        if (escrever(s, cmd, 3) != 0) return -1;
        struct pollfd pf = { .fd = s->fd, .events = POLLIN };
        if (poll(&pf, 1, 500) == 1 && recv(s->fd, &resp, 1, 0) == 1) return resp;
    }
    return -1;
}

/* Bits de DecodificarStatus: 0 Normal, 1 PapelPouco, 2 PapelVazio, 3 Offline, 4 GavetaAberta,
 * 5 Imprimindo, 6 ErroLeitura, 7 TampaAberta, 8 Erro. */
int POS_LerStatusImpressora(void *handle, int tentativas, int *status)
{
    Sessao *s = handle;
    if (s->fd < 0) return falha(s, -2, "Porta não está ativa.");
    *status = 0;
    if (s->tcp) {
        int impressora = perguntar(s, 1, tentativas), offline, papel;
        if (impressora < 0) { *status = 1 << 6; return 0; }
        offline = perguntar(s, 2, tentativas);
        papel = perguntar(s, 4, tentativas);
        if (impressora & 0x04) *status |= 1 << 4;
        if (impressora & 0x08) *status |= 1 << 3;
        if (offline > 0 && (offline & 0x04)) *status |= 1 << 7;
        if (offline > 0 && (offline & 0x40)) *status |= 1 << 8;
        if (papel > 0 && (papel & 0x0C)) *status |= 1 << 1;
        if (papel > 0 && (papel & 0x60)) *status |= 1 << 2;
    }
    if (*status == 0) *status = 1;
    return 0;
}

int POS_AcharPortas(void *handle, char *buf, int *len)
{
    (void)handle;
    static const char *PADROES[] = { "/dev/usb/lp*", "/dev/ttyUSB*", "/dev/ttyACM*" };
    Buffer lista = { 0 };
    for (size_t i = 0; i < 3; i++) {
        glob_t g;
        if (glob(PADROES[i], 0, NULL, &g) == 0)
            for (size_t j = 0; j < g.gl_pathc; j++) {
                anexar(&lista, g.gl_pathv[j], strlen(g.gl_pathv[j]));
                anexar(&lista, "\n", 1);
            }
        globfree(&g);
    }
    anexar(&lista, "", 1);
    copiar((char *)lista.dados, buf, len);
    free(lista.dados);
    return 0;
}

int POS_LerInfoImpressora(void *handle, char *buf, int *len)
{
    Sessao *s = handle;
    char info[1024];
    snprintf(info, sizeof info, "Modelo=%s|Porta=%s|Colunas=%s|PaginaDeCodigo=%s",
             cfg_ler(s, "Modelo", "ppEscPosEpson"), cfg_ler(s, "Porta", "USB"),
             cfg_ler(s, "ColunasFonteNormal", "48"), cfg_ler(s, "PaginaDeCodigo", "pc850"));
    return copiar(info, buf, len);
}
