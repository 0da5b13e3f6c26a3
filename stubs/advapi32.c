/* Stand-in for the Windows service manager in advapi32.dll, so that ValnoMex's Services class
 * runs off Windows: it starts and stops nothing, it only keeps the record of each registered
 * service, one text file per service, in the folder that VALNOMEX_SERVICES names
 * (/tmp/valnomex-services otherwise). It exports the seven functions that Services declares,
 * with the signatures of its DllImports: strings arrive as UTF-16, and the last error leaves
 * through errno, which Mono reads for SetLastError.
 * Build: gcc -shared -fPIC -o advapi32.dll advapi32.c */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_EXISTS 1073
#define SERVICE_NO_CHANGE 0xFFFFFFFFu

typedef uint16_t wchar16;

/* A handle: the manager's (nom empty) or a service's. */
typedef struct { int gestionnaire; char nom[256]; } Poignee;

typedef struct {
    char affiche[256], chemin[1024], dependances[512], descripteur[4096];
    unsigned type, demarrage, erreur;
} Service;

static int echec(int code)
{
    errno = code;
    return 0;
}

/* UTF-16 to UTF-8, up to the first null; an empty string for NULL. */
static const wchar16 *utf8(const wchar16 *s, char *sortie, size_t taille)
{
    size_t n = 0;
    sortie[0] = 0;
    if (!s) return NULL;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        char o[4];
        int l = c < 0x80 ? (o[0] = c, 1)
              : c < 0x800 ? (o[0] = 0xC0 | c >> 6, 2)
              : c < 0x10000 ? (o[0] = 0xE0 | c >> 12, 3)
              : (o[0] = 0xF0 | c >> 18, 4);
        for (int i = 1; i < l; i++) o[i] = 0x80 | ((c >> (6 * (l - 1 - i))) & 0x3F);
        if (n + l >= taille) break;
        memcpy(sortie + n, o, l);
        n += l;
    }
    sortie[n] = 0;
    return s + 1;
}

/* The multi-string "Nsi\0TcpIp\0\0" becomes "Nsi,TcpIp". */
static void dependances(const wchar16 *s, char *sortie, size_t taille)
{
    char une[256];
    sortie[0] = 0;
    while (s && *s) {
        s = utf8(s, une, sizeof une);
        if (sortie[0]) strncat(sortie, ",", taille - strlen(sortie) - 1);
        strncat(sortie, une, taille - strlen(sortie) - 1);
    }
}

static void fichier(const char *nom, char *chemin, size_t taille)
{
    const char *dossier = getenv("VALNOMEX_SERVICES");
    if (!dossier || !*dossier) dossier = "/tmp/valnomex-services";
    mkdir(dossier, 0755);
    snprintf(chemin, taille, "%s/%s", dossier, nom);
}

static int lire(const char *nom, Service *s)
{
    char chemin[1024], ligne[8192];
    FILE *f;
    memset(s, 0, sizeof *s);
    fichier(nom, chemin, sizeof chemin);
    if (!(f = fopen(chemin, "r"))) return 0;
    while (fgets(ligne, sizeof ligne, f)) {
        char *valeur = strchr(ligne, '=');
        if (!valeur) continue;
        *valeur++ = 0;
        valeur[strcspn(valeur, "\n")] = 0;
#define TEXTE(champ) if (!strcmp(ligne, #champ)) snprintf(s->champ, sizeof s->champ, "%s", valeur);
#define NOMBRE(champ) if (!strcmp(ligne, #champ)) s->champ = strtoul(valeur, NULL, 10);
        TEXTE(affiche) TEXTE(chemin) TEXTE(dependances) TEXTE(descripteur)
        NOMBRE(type) NOMBRE(demarrage) NOMBRE(erreur)
    }
    fclose(f);
    return 1;
}

static int ecrire(const char *nom, const Service *s)
{
    char chemin[1024];
    FILE *f;
    fichier(nom, chemin, sizeof chemin);
    if (!(f = fopen(chemin, "w"))) return 0;
    fprintf(f, "affiche=%s\nchemin=%s\ntype=%u\ndemarrage=%u\nerreur=%u\ndependances=%s\ndescripteur=%s\n",
            s->affiche, s->chemin, s->type, s->demarrage, s->erreur, s->dependances, s->descripteur);
    return fclose(f) == 0;
}

static Poignee *poignee(int gestionnaire, const char *nom)
{
    Poignee *p = calloc(1, sizeof *p);
    p->gestionnaire = gestionnaire;
    snprintf(p->nom, sizeof p->nom, "%s", nom);
    return p;
}

void *OpenSCManager(const wchar16 *machine, const wchar16 *base, unsigned acces)
{
    return poignee(1, "");
}

void *OpenService(Poignee *gestionnaire, const wchar16 *nom, unsigned acces)
{
    char n[256];
    Service s;
    if (!gestionnaire || !gestionnaire->gestionnaire) return echec(ERROR_INVALID_HANDLE), NULL;
    utf8(nom, n, sizeof n);
    if (!lire(n, &s)) return echec(ERROR_SERVICE_DOES_NOT_EXIST), NULL;
    return poignee(0, n);
}

void *CreateService(Poignee *gestionnaire, const wchar16 *nom, const wchar16 *affiche, unsigned acces,
                    unsigned type, unsigned demarrage, unsigned erreur, const wchar16 *chemin,
                    const wchar16 *groupe, void *tag, const wchar16 *dependants,
                    const wchar16 *compte, const wchar16 *motDePasse)
{
    char n[256];
    Service s;
    if (!gestionnaire || !gestionnaire->gestionnaire) return echec(ERROR_INVALID_HANDLE), NULL;
    utf8(nom, n, sizeof n);
    if (lire(n, &s)) return echec(ERROR_SERVICE_EXISTS), NULL;
    utf8(affiche, s.affiche, sizeof s.affiche);
    utf8(chemin, s.chemin, sizeof s.chemin);
    dependances(dependants, s.dependances, sizeof s.dependances);
    s.type = type;
    s.demarrage = demarrage;
    s.erreur = erreur;
    if (!ecrire(n, &s)) return NULL;
    return poignee(0, n);
}

int ChangeServiceConfig(Poignee *service, unsigned type, unsigned demarrage, unsigned erreur,
                        const wchar16 *chemin, const wchar16 *groupe, void *tag,
                        const wchar16 *dependants, const wchar16 *compte,
                        const wchar16 *motDePasse, const wchar16 *affiche)
{
    Service s;
    if (!service || service->gestionnaire) return echec(ERROR_INVALID_HANDLE);
    if (!lire(service->nom, &s)) return echec(ERROR_SERVICE_DOES_NOT_EXIST);
    if (type != SERVICE_NO_CHANGE) s.type = type;
    if (demarrage != SERVICE_NO_CHANGE) s.demarrage = demarrage;
    if (erreur != SERVICE_NO_CHANGE) s.erreur = erreur;
    if (chemin) utf8(chemin, s.chemin, sizeof s.chemin);
    if (dependants) dependances(dependants, s.dependances, sizeof s.dependances);
    if (affiche) utf8(affiche, s.affiche, sizeof s.affiche);
    return ecrire(service->nom, &s);
}

int DeleteService(Poignee *service)
{
    char chemin[1024];
    if (!service || service->gestionnaire) return echec(ERROR_INVALID_HANDLE);
    fichier(service->nom, chemin, sizeof chemin);
    if (unlink(chemin) != 0) return echec(ERROR_SERVICE_DOES_NOT_EXIST);
    return 1;
}

int CloseServiceHandle(Poignee *p)
{
    if (!p) return echec(ERROR_INVALID_HANDLE);
    free(p);
    return 1;
}

/* The self-relative descriptor ends with its DACL here: its length is the DACL's offset
 * (bytes 16 to 19) plus the ACL's size (bytes 2 and 3 of the ACL). */
int SetServiceObjectSecurity(Poignee *service, unsigned info, const uint8_t *descripteur)
{
    Service s;
    uint32_t dacl, longueur = 20;
    if (!service || service->gestionnaire || !descripteur) return echec(ERROR_INVALID_HANDLE);
    if (!lire(service->nom, &s)) return echec(ERROR_SERVICE_DOES_NOT_EXIST);
    dacl = descripteur[16] | descripteur[17] << 8 | descripteur[18] << 16 | (uint32_t)descripteur[19] << 24;
    if (dacl) longueur = dacl + (descripteur[dacl + 2] | descripteur[dacl + 3] << 8);
    if (longueur * 2 >= sizeof s.descripteur) return echec(ERROR_INVALID_PARAMETER);
    for (uint32_t i = 0; i < longueur; i++) sprintf(s.descripteur + 2 * i, "%02x", descripteur[i]);
    return ecrire(service->nom, &s);
}
