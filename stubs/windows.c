/* Stand-in for the Windows libraries that VPN Facile calls (user32.dll, iphlpapi.dll,
 * dnsapi.dll), for running it under Mono on Linux: not part of the program. src/App.config maps
 * those DLL names here with Mono's dllmap; on Windows the real libraries are used.
 * GetExtendedTcpTable does the real work from /proc/net/tcp and /proc/net/tcp6, in the layout
 * that Radar.LireTable reads. */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERREUR_TAMPON 122   /* ERROR_INSUFFICIENT_BUFFER */
#define ERREUR_PARAMETRE 87 /* ERROR_INVALID_PARAMETER */

int SetProcessDPIAware(void) { return 1; }

/* There is no resolver cache of Windows' here to empty. */
int DnsFlushResolverCache(void) { return 1; }

/* Linux's TCP states (1 to 11) as Windows numbers them (MIB_TCP_STATE). */
static const uint32_t etats[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

typedef struct { uint32_t local[4], distant[4], port_local, port_distant, etat, pid; unsigned long inode; } ligne_t;

/* Gives each row the process that holds its socket, found once through /proc/<pid>/fd; 0 when
 * none is found (another user's process, or a socket already closed). */
static void proprietaires(ligne_t *lignes, int n)
{
    char chemin[600], lien[64];
    DIR *procs = opendir("/proc");
    struct dirent *p;
    while (procs && (p = readdir(procs)) != NULL) {
        if (p->d_name[0] < '1' || p->d_name[0] > '9') continue;
        snprintf(chemin, sizeof chemin, "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(chemin);
        struct dirent *f;
        unsigned long inode;
        while (fds && (f = readdir(fds)) != NULL) {
            snprintf(chemin, sizeof chemin, "/proc/%s/fd/%s", p->d_name, f->d_name);
            ssize_t taille = readlink(chemin, lien, sizeof lien - 1);
            if (taille <= 0) continue;
            lien[taille] = 0;
            if (sscanf(lien, "socket:[%lu]", &inode) != 1) continue;
            for (int i = 0; i < n; i++)
                if (lignes[i].inode == inode && lignes[i].pid == 0) lignes[i].pid = (uint32_t)atoi(p->d_name);
        }
        if (fds) closedir(fds);
    }
    if (procs) closedir(procs);
}

/* The kernel prints each 32-bit word of an address as the number it holds in memory: read back as
 * a number, its bytes are in network order again. Ports are printed as plain numbers. */
static int lire(const char *fichier, int mots, ligne_t **lignes)
{
    FILE *f = fopen(fichier, "r");
    char texte[512];
    int n = 0, place = 0;
    *lignes = NULL;
    if (!f) return 0;
    if (!fgets(texte, sizeof texte, f)) { fclose(f); return 0; }
    while (fgets(texte, sizeof texte, f)) {
        char local[33], distant[33];
        unsigned int port_local, port_distant, etat;
        unsigned long inode;
        if (sscanf(texte, "%*d: %32[0-9A-Fa-f]:%x %32[0-9A-Fa-f]:%x %x %*s %*s %*s %*s %*s %lu",
                   local, &port_local, distant, &port_distant, &etat, &inode) != 6) continue;
        if (n == place) {
            place = place ? place * 2 : 64;
            *lignes = realloc(*lignes, place * sizeof(ligne_t));
        }
        ligne_t *l = &(*lignes)[n++];
        memset(l, 0, sizeof *l);
        for (int i = 0; i < mots; i++) {
            char mot[9] = { 0 };
            memcpy(mot, local + i * 8, 8);
            l->local[i] = (uint32_t)strtoul(mot, NULL, 16);
            memcpy(mot, distant + i * 8, 8);
            l->distant[i] = (uint32_t)strtoul(mot, NULL, 16);
        }
        l->port_local = htons((uint16_t)port_local);
        l->port_distant = htons((uint16_t)port_distant);
        l->etat = etat < 12 ? etats[etat] : 0;
        l->inode = inode;
    }
    fclose(f);
    return n;
}

/* AF_INET (2): rows of 24 bytes; AF_INET6 (23, Windows' number): rows of 56 bytes. Only the class
 * TCP_TABLE_OWNER_PID_ALL (5) is served. */
unsigned int GetExtendedTcpTable(void *table, int *taille, int trier, int famille, int classe, unsigned int reserve)
{
    (void)trier; (void)reserve;
    if (classe != 5 || (famille != 2 && famille != 23) || taille == NULL) return ERREUR_PARAMETRE;
    int v6 = famille == 23, largeur = v6 ? 56 : 24;
    ligne_t *lignes;
    int n = lire(v6 ? "/proc/net/tcp6" : "/proc/net/tcp", v6 ? 4 : 1, &lignes);
    int besoin = 4 + n * largeur;
    if (table == NULL || *taille < besoin) {
        *taille = besoin;
        free(lignes);
        return ERREUR_TAMPON;
    }
    proprietaires(lignes, n);
    uint32_t *sortie = table;
    *sortie++ = (uint32_t)n;
    for (int i = 0; i < n; i++) {
        ligne_t *l = &lignes[i];
        if (v6) {
            /* local address, scope, port, remote address, scope, port, state, PID */
            memcpy(sortie, l->local, 16); sortie[4] = 0; sortie[5] = l->port_local;
            memcpy(sortie + 6, l->distant, 16); sortie[10] = 0; sortie[11] = l->port_distant;
            sortie[12] = l->etat; sortie[13] = l->pid;
            sortie += 14;
        } else {
            /* state, local address, port, remote address, port, PID */
            sortie[0] = l->etat; sortie[1] = l->local[0]; sortie[2] = l->port_local;
            sortie[3] = l->distant[0]; sortie[4] = l->port_distant; sortie[5] = l->pid;
            sortie += 6;
        }
    }
    *taille = besoin;
    free(lignes);
    return 0;
}
