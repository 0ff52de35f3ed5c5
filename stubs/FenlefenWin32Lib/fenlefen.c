/* Stand-in for the native label-printer library FenlefenWin32Lib: fenlefen_PrintFromXML takes the
   label XML and writes the label it would print (each element's text, a line each) to standard output. */
#include <stdio.h>
#include <string.h>

/* Writes one text run, trimmed, with the predefined XML entities decoded when decode is set. */
static void print_text(const char *s, const char *e, int decode)
{
    static const char *entities[][2] = { {"&lt;", "<"}, {"&gt;", ">"}, {"&amp;", "&"}, {"&quot;", "\""}, {"&apos;", "'"} };
    while (s < e && (*s == ' ' || *s == '\t' || *s == '\r' || *s == '\n')) s++;
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r' || e[-1] == '\n')) e--;
    if (s == e) return;
    fputs("[Этикетка] ", stdout);
    while (s < e) {
        size_t i, n = sizeof entities / sizeof entities[0];
        for (i = decode ? 0 : n; i < n && strncmp(s, entities[i][0], strlen(entities[i][0])) != 0; i++) ;
        if (i < n) { fputs(entities[i][1], stdout); s += strlen(entities[i][0]); }
        else putchar(*s++);
    }
    putchar('\n');
}

/* The text ends with a NUL; reading also stops after the root element ends. */
int fenlefen_PrintFromXML(const char *xml)
{
    const char *p = xml;
    int depth = 0;
    while (*p) {
        if (*p != '<') {
            const char *s = p;
            while (*p && *p != '<') p++;
            if (depth > 0) print_text(s, p, 1);
        } else if (p[1] == '?') {                       /* prolog or processing instruction */
            while (*p && !(p[0] == '?' && p[1] == '>')) p++;
            if (*p) p += 2;
        } else if (strncmp(p, "<!--", 4) == 0) {         /* comment */
            while (*p && strncmp(p, "-->", 3) != 0) p++;
            if (*p) p += 3;
        } else if (strncmp(p, "<![CDATA[", 9) == 0) {     /* CDATA: text as is */
            const char *s = p += 9;
            while (*p && strncmp(p, "]]>", 3) != 0) p++;
            print_text(s, p, 0);
            if (*p) p += 3;
        } else if (p[1] == '!') {                       /* DOCTYPE */
            while (*p && *p != '>') p++;
            if (*p) p++;
        } else {                                        /* element tag */
            int closing = p[1] == '/';
            char quote = 0;
            for (p++; *p && (quote || *p != '>'); p++)
                if (quote == *p) quote = 0;
                else if (!quote && (*p == '"' || *p == '\'')) quote = *p;
            if (!closing && p[-1] != '/') depth++;
            if (closing) depth--;
            if (*p) p++;
            if (depth == 0) break;
        }
    }
    fflush(stdout);
    return 0;
}
