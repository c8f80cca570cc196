// The app's part in the browser: the theme and the language on the document, and the system's colour
// scheme reported back to the app while the theme follows the system.
const systemDark = window.matchMedia('(prefers-color-scheme: dark)');

/** Applies "system", "light" or "dark" and the language; returns whether the page now renders dark. */
export function applyTheme(theme, language) {
    const root = document.documentElement;
    const dark = theme === 'dark' || (theme !== 'light' && systemDark.matches);
    root.dataset.themeSetting = theme;
    root.dataset.theme = dark ? 'dark' : 'light';
    root.style.colorScheme = dark ? 'dark' : 'light';
    if (language) {
        root.lang = language;
    }
    return dark;
}

/** Calls OnColorSchemeChanged(bool) on the app when the system scheme changes and the theme follows it. */
export function watchColorScheme(dotNetRef) {
    systemDark.addEventListener('change', event => {
        const root = document.documentElement;
        if ((root.dataset.themeSetting ?? 'system') !== 'system') {
            return;
        }
        root.dataset.theme = event.matches ? 'dark' : 'light';
        root.style.colorScheme = root.dataset.theme;
        dotNetRef.invokeMethodAsync('OnColorSchemeChanged', event.matches);
    });
}
