// Dark/light theme for the menu bar's button: the choice is kept in the browser (localStorage) and
// set as data-theme on <html>, which app.css colours from.
(() => {
    const apply = () => document.documentElement.dataset.theme = localStorage.getItem('wsm-theme') || 'light';
    window.wsmTheme = {
        toggle() {
            localStorage.setItem('wsm-theme', document.documentElement.dataset.theme === 'dark' ? 'light' : 'dark');
            apply();
        },
    };
    apply();
    // Following a menu link swaps the page in place and resets <html>'s attributes to the server's.
    document.addEventListener('DOMContentLoaded', () => window.Blazor?.addEventListener('enhancedload', apply));
})();
