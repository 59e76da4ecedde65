// Renders the Markdown that HtmlMarkdownView delivers through window.nativeRender, and answers
// through WebView2 web messages: ready, rendered or renderError for each version, the height as
// it changes, and link, copy, download, image, scroll, selection and file-drop requests.
(() => {
  const post = message => window.chrome?.webview?.postMessage(message);
  const content = document.getElementById('content');
  const height = () => Math.ceil(content.getBoundingClientRect().height);
  let images = 0;
  window.nativeRender = ({ markdown, dark, fontSize, version }) => {
    try {
      document.documentElement.dataset.theme = dark ? 'dark' : 'light';
      document.body.style.fontSize = fontSize + 'px';
      content.innerHTML = marked.parse(markdown, { gfm: true });
      for (const pre of content.querySelectorAll('pre')) {
        const code = pre.querySelector('code');
        const language = (code?.className.match(/language-(\S+)/) || [])[1] || '';
        const tools = document.createElement('span');
        tools.className = 'tools';
        for (const [label, type] of [['复制', 'copy'], ['下载', 'download']]) {
          const button = document.createElement('button');
          button.textContent = label;
          button.onclick = () => post({ type, text: code?.textContent ?? pre.textContent, language });
          tools.append(button);
        }
        pre.append(tools);
      }
      // Images are fetched by the host, which hands them back as data URLs to nativeImage.
      for (const image of content.querySelectorAll('img[src]')) {
        const id = 'image' + ++images;
        image.dataset.id = id;
        post({ type: 'image', id, url: image.src });
        image.removeAttribute('src');
      }
      post({ type: 'rendered', version, height: height() });
    } catch (error) {
      post({ type: 'renderError', version, message: String(error?.message ?? error) });
    }
  };
  window.nativeImage = (id, url) => {
    const image = content.querySelector(`img[data-id="${id}"]`);
    if (image) image.src = url;
  };
  new ResizeObserver(() => post({ type: 'height', value: height() })).observe(content);
  document.addEventListener('click', event => {
    const link = event.target.closest('a[href]');
    if (!link) return;
    event.preventDefault();
    post({ type: 'link', url: link.href });
  });
  document.addEventListener('wheel', event => {
    if (!window.nativeWheelPassthrough) return;
    event.preventDefault();
    post({ type: 'scroll', deltaY: event.deltaY });
  }, { passive: false });
  document.addEventListener('selectionchange', () => post({ type: 'selection', active: !document.getSelection().isCollapsed }));
  document.addEventListener('contextmenu', event => {
    event.preventDefault();
    post({ type: 'selectionMenu', text: String(document.getSelection()), x: event.clientX, y: event.clientY });
  });
  document.addEventListener('dragover', event => { event.preventDefault(); post({ type: 'fileDrag', active: true }); });
  document.addEventListener('dragleave', () => post({ type: 'fileDrag', active: false }));
  document.addEventListener('drop', event => {
    event.preventDefault();
    const files = event.dataTransfer.files;
    if (files.length > 0) window.chrome?.webview?.postMessageWithAdditionalObjects({ type: 'dropFiles' }, files);
    else post({ type: 'dropUnsupported' });
  });
  post({ type: 'ready' });
})();
