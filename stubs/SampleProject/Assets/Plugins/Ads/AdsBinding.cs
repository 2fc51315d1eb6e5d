// sample plugin script (placeholder)
