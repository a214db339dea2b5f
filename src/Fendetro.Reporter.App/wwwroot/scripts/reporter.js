export async function GenerateScreenshot(fileName) {
    const canvas = await html2canvas(document.body);
    return canvas.toDataURL("image/png").split(",")[1];
}

export function GeneratePdf(fileName, pdfBase64) {
    const bytes = Uint8Array.from(atob(pdfBase64), c => c.charCodeAt(0));
    download(fileName, new Blob([bytes], { type: "application/pdf" }));
}

export function GenerateCsv(fileName, csvText) {
    download(fileName, new Blob([csvText], { type: "text/csv" }));
}

function download(fileName, blob) {
    const link = document.createElement("a");
    link.href = URL.createObjectURL(blob);
    link.download = fileName;
    document.body.appendChild(link);
    link.click();
    link.remove();
    URL.revokeObjectURL(link.href);
}
